using System;
using UnityEngine;

/// <summary>
/// The start: builds the scene and runs the frame loop on the typed
/// commands read from standard input.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Host.RegisterScene(SceneBuilder.SceneName, SceneBuilder.Build);
        Host.LoadScene(SceneBuilder.SceneName);
        Host.Run(Console.In);
    }
}
