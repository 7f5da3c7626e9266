using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Twin of VRMOrganizer for Wavefront OBJ models, kept under basePath/obj.
/// </summary>
public class ObjOrganizer : MonoBehaviour
{
    private const string ModelType = "obj";

    /// <summary>
    /// Keyed by model folder path. Cached models stay inactive here, and every caller gets the same
    /// instance.
    /// </summary>
    Dictionary<string, GameObject> objMap = new Dictionary<string, GameObject>();

    public void CheckForAvatarModels(string folderPath, VRMOrganizer.OnModelNamesLoadedDelegate callback)
    {
        StartCoroutine(CheckForAvatarModelsCoroutine(folderPath, callback));
    }

    IEnumerator CheckForAvatarModelsCoroutine(string folderPath, VRMOrganizer.OnModelNamesLoadedDelegate callback)
    {
        yield return 0;
        DirectoryInfo directoryInfo = new DirectoryInfo(folderPath + Path.DirectorySeparatorChar + ModelType);
        List<string> objNamesList = new List<string>();
        if (directoryInfo.Exists)
        {
            objNamesList.AddRange(directoryInfo.GetDirectories().Select(folder => folder.FullName));
        }
        callback(objNamesList, ModelType);
    }

    public GameObject GetModel(string objPath, VRMOrganizer.OnVRMLoadedDelegate callback)
    {
        if (objMap.ContainsKey(objPath))
        {
            return objMap[objPath];
        }
        // As in VRMOrganizer, the model is read at once and handed to the callback, and null is
        // returned; with no .obj file the callback is never invoked.
        Debug.Log("ObjOrganizer: Try to create OBJ model from: " + objPath);
        string[] files = Directory.GetFiles(objPath, "*.obj");
        if (files.Length == 0)
        {
            return null;
        }
        try
        {
            GameObject model = ReadModel(files[0], Path.GetFileName(objPath));
            objMap.Add(objPath, model);
            callback(objPath, model);
            Debug.Log("ObjOrganizer: loaded " + model.name);
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
        }
        return null;
    }

    /// <summary>
    /// Reads v and f lines; each o or g group with faces becomes a child with its own mesh under
    /// an inactive root.
    /// </summary>
    private static GameObject ReadModel(string file, string modelName)
    {
        List<Vector3> vertices = new List<Vector3>();
        Dictionary<string, List<int>> groups = new Dictionary<string, List<int>>();
        string groupName = "default";
        foreach (string line in File.ReadLines(file))
        {
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                continue;
            }
            switch (parts[0])
            {
                case "v":
                    // OBJ is right-handed: x is mirrored here and faces are wound the other way
                    // below, as Unity's own importer does.
                    vertices.Add(new Vector3(-ParseFloat(parts[1]), ParseFloat(parts[2]), ParseFloat(parts[3])));
                    break;
                case "o":
                case "g":
                    groupName = parts.Length > 1 ? parts[1] : "default";
                    break;
                case "f":
                    List<int> triangles;
                    if (!groups.TryGetValue(groupName, out triangles))
                    {
                        triangles = new List<int>();
                        groups.Add(groupName, triangles);
                    }
                    // Polygons are fanned from their first vertex.
                    int first = VertexIndex(parts[1], vertices.Count);
                    for (int i = 2; i + 1 < parts.Length; i++)
                    {
                        triangles.Add(first);
                        triangles.Add(VertexIndex(parts[i + 1], vertices.Count));
                        triangles.Add(VertexIndex(parts[i], vertices.Count));
                    }
                    break;
            }
        }

        GameObject model = new GameObject(modelName);
        model.SetActive(false);
        foreach (KeyValuePair<string, List<int>> group in groups)
        {
            // Each part keeps only the vertices its faces use.
            Dictionary<int, int> partIndices = new Dictionary<int, int>();
            List<Vector3> partVertices = new List<Vector3>();
            int[] partTriangles = new int[group.Value.Count];
            for (int i = 0; i < partTriangles.Length; i++)
            {
                int partIndex;
                if (!partIndices.TryGetValue(group.Value[i], out partIndex))
                {
                    partIndex = partVertices.Count;
                    partIndices.Add(group.Value[i], partIndex);
                    partVertices.Add(vertices[group.Value[i]]);
                }
                partTriangles[i] = partIndex;
            }
            Mesh mesh = new Mesh();
            mesh.name = group.Key;
            mesh.vertices = partVertices.ToArray();
            mesh.triangles = partTriangles;
            GameObject part = new GameObject(group.Key);
            part.transform.SetParent(model.transform, false);
            part.AddComponent<MeshFilter>().mesh = mesh;
            part.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
        }
        return model;
    }

    private static float ParseFloat(string value)
    {
        return float.Parse(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Takes the vertex of an entry "a", "a/b" or "a/b/c": one-based, or negative counting back
    /// from the last vertex read.
    /// </summary>
    private static int VertexIndex(string entry, int vertexCount)
    {
        int index = int.Parse(entry.Split('/')[0], CultureInfo.InvariantCulture);
        return index < 0 ? vertexCount + index : index - 1;
    }

    /// <summary>
    /// Saves the zip to basePath/obj/modelName, unzips it there and deletes it, as VRMOrganizer
    /// does; returns the model folder, or null, also when the zip could not be extracted.
    /// </summary>
    public string SaveModelFromZip(string basePath, string modelName, byte[] data)
    {
        string modelsRoot = Path.GetFullPath(basePath + Path.DirectorySeparatorChar + ModelType) + Path.DirectorySeparatorChar;
        string modelPath = Path.GetFullPath(modelsRoot + modelName);
        // A name that resolves outside the obj folder, e.g. through "..", or to the folder itself
        // is rejected.
        if (modelPath.Length <= modelsRoot.Length || !modelPath.StartsWith(modelsRoot, StringComparison.Ordinal))
        {
            Debug.Log("SaveModel: Invalid model name: " + modelName);
            return null;
        }
        Directory.CreateDirectory(modelPath);
        string zipPath = modelPath + Path.DirectorySeparatorChar + modelName + ".zip";
        Debug.Log("SaveModel to " + zipPath);
        try
        {
            File.WriteAllBytes(zipPath, data);
            bool unzipped = ZipOrganizer.UnzipFile(zipPath, modelPath + Path.DirectorySeparatorChar);
            File.Delete(zipPath);
            return unzipped ? modelPath : null;
        }
        catch (IOException e)
        {
            Debug.Log("IOException: " + e.Message);
            Toaster.Toast("SaveModel IOException:\n" + e.Message);
        }
        return null;
    }
}
