/*
 * Stores one JSON file per avatar model under the app's persistent data folder, at
 * avatar-models/<modelType>/<name>/<name>.json. Missing folders are created on demand, even when
 * only loading. Loading returns null when the file is absent, and saving accepts either a data
 * object serialized with JsonUtility or raw bytes for the same path.
 */
using System.IO;
using UnityEngine;

public class StreamOverlayDataOrganizer
{
    private const string avatarModelsDataPath = "avatar-models";

    public StreamOverlayAvatarModelData LoadAvatarModelData(string avatarModelName, string modelType)
    {
        string avatarModelDataPath = GetAvatarModelDataPath(avatarModelName, modelType);
        Debug.Log("LoadAvatarModelData from " + avatarModelDataPath);
        // Reaching this check has already created the model's folder, even though the file may not
        // exist.
        if (!File.Exists(avatarModelDataPath)) {
            return null;
        }
        return JsonUtility.FromJson<StreamOverlayAvatarModelData>(File.ReadAllText(avatarModelDataPath));
    }

    public void SaveAvatarModelData(string avatarModelName, StreamOverlayAvatarModelData avatarModelData, string modelType)
    {
        string avatarModelDataPath = GetAvatarModelDataPath(avatarModelName, modelType);
        Debug.Log("SaveAvatarModelData to " + avatarModelDataPath);
        // Only IOException is caught, then logged and shown as a toast; other exceptions propagate
        // to the caller.
        try {
            File.WriteAllText(avatarModelDataPath, JsonUtility.ToJson(avatarModelData));
        }
        catch (IOException ex) {
            Debug.Log("IOException: " + ex.Message);
            Toaster.Toast("SaveAvatarModelData IOException:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Writes the bytes as given to the same .json path, with no validation of their content.
    /// </summary>
    public void SaveAvatarModelData(string avatarModelName, byte[] data, string modelType)
    {
        string avatarModelDataPath = GetAvatarModelDataPath(avatarModelName, modelType);
        Debug.Log("SaveAvatarModelData to " + avatarModelDataPath);
        try {
            File.WriteAllBytes(avatarModelDataPath, data);
        }
        catch (IOException ex) {
            Debug.Log("IOException: " + ex.Message);
            Toaster.Toast("SaveAvatarModelData IOException:\n" + ex.Message);
        }
    }

    public static string GetAvatarModelBasePath()
    {
        string basePath = Application.persistentDataPath + Path.DirectorySeparatorChar + avatarModelsDataPath;
        if (!Directory.Exists(basePath)) {
            Directory.CreateDirectory(basePath);
        }
        return basePath;
    }

    private static string GetAvatarModelDataPath(string avatarModelName, string modelType)
    {
        // Example: modelType "VRM" and name "Fox" give <persistent>/avatar-models/VRM/Fox, and the
        // file is Fox.json inside it.
        string folderPath = GetAvatarModelBasePath() + Path.DirectorySeparatorChar + modelType + Path.DirectorySeparatorChar + avatarModelName;
        if (!Directory.Exists(folderPath)) {
            Directory.CreateDirectory(folderPath);
        }
        return folderPath + Path.DirectorySeparatorChar + avatarModelName + ".json";
    }
}
