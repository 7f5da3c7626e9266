/*
 * Finds, imports, caches and saves VRM avatar models kept in a "VRM" subfolder.
 * CheckForAvatarModels waits one frame, then passes the full path of each subfolder of
 * <folder>/VRM to its callback. GetModel takes such a folder path and returns the cached model, or
 * else imports the first .vrm file found there and reports the inactive model through its
 * callback. SaveModelFromZip writes received zip bytes into <base>/VRM/<modelName>, extracts them
 * there and returns that folder, the form GetModel expects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VRM;

public class VRMOrganizer : MonoBehaviour
{
    private const string ModelType = "VRM";
    public delegate void OnModelNamesLoadedDelegate(List<string> vrmNames, string modelType);
    public delegate void OnVRMLoadedDelegate(string vrmPath, GameObject model);

    /// <summary>
    /// Keyed by model folder path and filled only after a successful import. Nothing here removes
    /// entries.
    /// </summary>
    Dictionary<string, GameObject> vrmMap = new Dictionary<string, GameObject>();

    public void CheckForAvatarModels(string folderPath, OnModelNamesLoadedDelegate callback)
    {
        StartCoroutine(CheckForAvatarModelsCoroutine(folderPath, callback));
    }

    public GameObject GetModel(string vrmPath, OnVRMLoadedDelegate callback)
    {
        if (vrmMap.ContainsKey(vrmPath))
        {
            return vrmMap[vrmPath];
        }
        // The coroutine has no yield before loading, so the whole import runs inside
        // StartCoroutine. The callback therefore fires before this returns null. A folder without
        // a .vrm file never calls the callback.
        StartCoroutine(CreateModelCoroutine(vrmPath, callback));
        return null;
    }

    IEnumerator CheckForAvatarModelsCoroutine(string folderPath, OnModelNamesLoadedDelegate callback)
    {
        // Waits one frame, so the callback never runs inside CheckForAvatarModels itself.
        yield return 0;
        string vrmFolderPath = folderPath + Path.DirectorySeparatorChar + ModelType;
        DirectoryInfo directoryInfo = new DirectoryInfo(vrmFolderPath);
        List<string> vrmNamesList = new List<string>();
        if (directoryInfo.Exists)
        {
            DirectoryInfo[] directories = directoryInfo.GetDirectories();
            foreach (var folder in directories)
            {
                // Full folder paths are reported, not file names. A missing VRM folder gives an
                // empty list.
                vrmNamesList.Add(folder.FullName);
            }
        }

        callback(vrmNamesList, ModelType);
    }

    IEnumerator CreateModelCoroutine(string vrmPath, OnVRMLoadedDelegate callback)
    {
        if(vrmMap.ContainsKey(vrmPath))
        {
            callback(vrmPath, vrmMap[vrmPath]);
            yield break;
        }
        Debug.Log("VRMOrganizer: Try to create VRM model from: " + vrmPath);
        // Only the folder's top level is searched, and only the first entry of the returned array
        // is imported.
        string[] files = new DirectoryInfo(vrmPath).GetFiles("*.vrm").Select(f => f.FullName).ToArray();
        if(files.Length == 0)
        {
            yield break;
        }

        var parser = new UniGLTF.GltfParser();
        parser.ParsePath(files[0]);
        var context = new VRM.VRMImporterContext(parser);
        Debug.LogFormat("{0}", context.GLTF);

        try
        {
            context.Load();
            context.EnableUpdateWhenOffscreen();
            context.ShowMeshes();
            GameObject model = context.Root;
            // Cached models are deactivated, so the callback receives the model inactive.
            model.SetActive(false);
            vrmMap.Add(vrmPath, model);
            callback(vrmPath, model);
            Debug.LogFormat("loaded {0}", model.name);
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
        }

        yield return -1;
    }

    /// <summary>
    /// Saves the model from byte[].
    /// </summary>
    /// <param name="basePath">Base path.</param>
    /// <param name="modelName">Model name.</param>
    /// <param name="data">Data.</param>
    public string SaveModelFromZip(string basePath, string modelName, byte[] data)
    {
        // Creates the base folder and its VRM subfolder if they are missing.
        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
        }
        basePath += Path.DirectorySeparatorChar + ModelType;
        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
        }
        // The resolved VRM folder is the boundary that each model folder must stay inside.
        string modelsRoot = Path.GetFullPath(basePath);
        basePath += Path.DirectorySeparatorChar + modelName;
        // A name that resolves outside the VRM folder or onto it, such as "../x", is rejected with
        // null before anything is written.
        if (!IsInsideFolder(modelsRoot, Path.GetFullPath(basePath)))
        {
            Debug.Log("SaveModel: Invalid model name: " + modelName);
            return null;
        }
        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
        }
        string parentPath = basePath;
        // The zip is written into the model folder, extracted there and deleted. The folder path
        // returned is what GetModel expects; a zip that could not be extracted gives null.
        basePath += Path.DirectorySeparatorChar + modelName + ".zip";
        Debug.Log("SaveModel to " + basePath);
        try
        {
            File.WriteAllBytes(basePath, data);
            bool unzipped = ZipOrganizer.UnzipFile(basePath, parentPath + Path.DirectorySeparatorChar);
            // The zip is deleted even when extraction fails, so only the extracted files remain.
            File.Delete(basePath);
            return unzipped ? parentPath : null;
        }
        catch (IOException e)
        {
            // Only IOException is caught; it is logged and shown as a toast, and the method
            // returns null.
            Debug.Log("IOException: " + e.Message);
            Toaster.Toast("SaveModel IOException:\n" + e.Message);
        }
        return null;
    }

    /// <summary>
    /// A separator is added to the root so that "/a/VRM2/x" doesn't count as inside "/a/VRM". The
    /// strict length check rejects the root itself, and the ordinal comparison treats a difference
    /// in letter case as outside.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        string root = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.Length > root.Length && path.StartsWith(root, StringComparison.Ordinal);
    }
}
