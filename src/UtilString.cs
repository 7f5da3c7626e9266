/*
 * Static helpers that split strings into fixed-length pieces, capitalize only the first letter,
 * and join path segments.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public class UtilString
{
    public static string[] Chop(string value, int length)
    {
        int remaining = value.Length;
        // Ceiling division: a 10-character value with length 4 gives 3 pieces of 4, 4 and 2
        // characters. An empty value gives an empty array.
        int valueArrayCount = (value.Length + length - 1) / length;
        string[] valueArray = new string[valueArrayCount];
        for (int i = 0; i < valueArrayCount; ++i)
        {
            valueArray[i] = value.Substring(i * length, Mathf.Min(length, remaining));
            remaining -= length;
        }
        return valueArray;
    }
    public static string UpperFirst(string text)
    {
        // Needs at least one character. The rest is lowercased, so "hELLO" becomes "Hello".
        return char.ToUpper(text[0]) +
               (text.Length > 1 ? text.Substring(1).ToLower() : string.Empty);
    }

    /// <summary>
    /// Joins multiple paths.
    /// </summary>
    /// <param name="paths"></param>
    /// <returns></returns>
    public static string CombinePaths(params string[] paths)
    {
        if (paths == null)
        {
            throw new ArgumentNullException("paths");
        }
        // Folds Path.Combine from left to right. An empty array makes Aggregate throw, and a
        // rooted later segment discards the ones before it.
        return paths.Aggregate(Path.Combine);
    }
}
