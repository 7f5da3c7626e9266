/*
 * Extracts a zip archive into a folder with SharpZipLib. It tests the archive's entry data first,
 * and only then writes entries. Each entry path is resolved and kept only if it stays inside the
 * target folder, folders are created, and files are streamed out with a 4 KB buffer.
 */
using System;
using UnityEngine;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

public class ZipOrganizer : MonoBehaviour
{
    /// <summary>
    /// Returns false on a missing file; open failures and extraction errors are logged, not
    /// thrown, and give false too.
    /// </summary>
    public static bool UnzipFile(string zipPath, string targetFolderPath)
    {
        if (!File.Exists(zipPath))
            return false;
        FileStream fileStreamIn = null;
        try { fileStreamIn = new FileStream(
                zipPath,
                FileMode.Open);
        }
        catch
        {
            Debug.LogError("UnzipFile: file open exception: " + zipPath);
        }
        if (fileStreamIn == null)
            return false;
        try
        {
            ZipFile zipFile = new ZipFile(fileStreamIn);

            int numFilesUnpacked = 0;
            // TestArchive(true) reads every entry's data before anything is written, so a corrupt
            // archive leaves the target folder untouched.
            bool fIsIntegrityGood = zipFile.TestArchive(true);
            if (!fIsIntegrityGood)
            {
                Debug.Log("Zip file failed integrity check!");
                // With IsStreamOwner off, closing the ZipFile leaves the FileStream open, so it is
                // closed on its own.
                zipFile.IsStreamOwner = false;
                zipFile.Close();
                fileStreamIn.Close();
                return false;
            }
            else
            {
                // get entries from zip
                foreach (ZipEntry entry in zipFile)
                {
                    // which has name
                    string entryFileName = entry.Name;
                    Debug.Log("Trying to unpack zip file entry: " + entryFileName);
                    // Entries that resolve outside the target folder, such as "../x", are skipped
                    // with a warning, and extraction goes on with the rest.
                    string entryTargetPath = ResolveEntryPath(targetFolderPath, entryFileName);
                    if (entryTargetPath == null)
                    {
                        Debug.LogWarning("Skipping zip file entry outside of target folder: " + entryFileName);
                        continue;
                    }
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(entryTargetPath);
                        continue;
                    }
                    if (entry.IsFile)
                    {
                        // The match can be anywhere in the path, so any entry whose name contains
                        // "DS_Store" is skipped.
                        if (entryFileName.Contains("DS_Store"))
                            continue;
                        // extract it, our entries are buffers, so 4kb
                        byte[] buffer = new byte[4096];
                        Stream zipStream = zipFile.GetInputStream(entry);
                        // Archives need not list the folders of their entries.
                        Directory.CreateDirectory(Path.GetDirectoryName(entryTargetPath));
                        using (FileStream targetFileStream = File.Create(entryTargetPath))
                        {
                            StreamUtils.Copy(zipStream,
                                targetFileStream,
                                buffer);
                            Debug.Log("Unpacked zip file entry to: " + entryTargetPath);
                        }
                        numFilesUnpacked++;
                    }
                }
                zipFile.IsStreamOwner = false;
                zipFile.Close();
                fileStreamIn.Close();
                // True means the archive passed the test and the loop finished; skipped entries do
                // not make it false.
                return true;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("UnzipFile: file error for unpacking "
                            + zipPath +
                            "\n" + ex);
        }
        finally
        {
            fileStreamIn.Close();
        }
        return false;
    }

    /// <summary>
    /// Returns the entry's absolute path, or null when it would fall outside the target folder. The
    /// entry name is appended to targetFolderPath as is, so the folder should end with a separator.
    /// For example, "out/" plus "a/b.png" resolves inside and passes, while "out/" plus "../x"
    /// resolves outside and returns null. An empty folder is checked against the current directory.
    /// </summary>
    private static string ResolveEntryPath(string targetFolderPath, string entryFileName)
    {
        string basePath = string.IsNullOrEmpty(targetFolderPath)
            ? Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar
            : Path.GetFullPath(targetFolderPath);
        string fullPath = Path.GetFullPath(targetFolderPath + entryFileName);
        if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
            return null;
        return fullPath;
    }
}
