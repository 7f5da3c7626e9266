// Stand-in for the Unity engine: application data, logging, JSON, clipboard, scenes, web requests and screenshots (no renderer, audio or editor is rebuilt).
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static class Application
    {
        public static string version { get; set; } = "1.0";
        public static string companyName { get; set; } = "DefaultCompany";
        public static string productName { get; set; } = "StreamOverlayCompanion";
        /// <summary>
        /// Fixed to WindowsPlayer in this stub, whereas Unity reports the platform actually
        /// running; the 'WindowsPlayer' that the chat tests expect in connection data comes from
        /// this value.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;

        public static string persistentDataPath
        {
            get
            {
                string path = Path.Combine(Host.DataRoot, "AppData", "LocalLow", companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // No browser is rebuilt: the URL is logged.
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message ?? "Null");
        public static void LogWarning(object message) => Console.Out.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Out.WriteLine("Error: " + message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));

        public static void LogException(Exception exception)
        {
            if (exception is TargetInvocationException && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            string at = exception.StackTrace?.Split('\n')[0].Trim();
            Console.Out.WriteLine("Exception: " + exception.GetType().Name + ": " + exception.Message + (at == null ? "" : " " + at));
        }
    }

    // Public fields and [SerializeField] fields, as Unity's JsonUtility.
    public static class JsonUtility
    {
        /// <summary>
        /// Public properties that have a setter are serialized here as well, because only read-only
        /// properties are dropped; Unity's JsonUtility serializes fields only.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            IgnoreReadOnlyProperties = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { Modify } }
        };

        static void Modify(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                if (info.Properties[i].AttributeProvider is FieldInfo f && f.IsDefined(typeof(NonSerializedAttribute)))
                {
                    info.Properties.RemoveAt(i);
                }
            }
            if (info.Type.IsValueType)
            {
                return;
            }
            if (info.Type.GetConstructor(Type.EmptyTypes) == null)
            {
                info.CreateObject = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(info.Type);
            }
            foreach (FieldInfo f in info.Type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (f.IsDefined(typeof(SerializeField)))
                {
                    JsonPropertyInfo p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    p.Get = f.GetValue;
                    p.Set = f.SetValue;
                    info.Properties.Add(p);
                }
            }
        }

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            try
            {
                return JsonSerializer.Deserialize(json, type, options);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    /// <summary>
    /// Empty in this stub, whereas Unity's AsyncOperation offers isDone, progress and a completed
    /// event, so callers here can only poll the request itself.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class TextEditor
    {
        public string text = "";
        public int selectIndex, cursorIndex;

        public void OnFocus() => SelectAll();

        public void SelectAll()
        {
            selectIndex = 0;
            cursorIndex = text.Length;
        }

        public void Copy()
        {
            int from = Math.Min(selectIndex, cursorIndex), to = Math.Max(selectIndex, cursorIndex);
            if (to > from)
            {
                GUIUtility.systemCopyBuffer = text.Substring(from, to - from);
            }
        }
    }

    // The renderer is not rebuilt: a blank PNG of the screen's size.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[1 + w * 3];
                for (int y = 0; y < h; y++)
                {
                    z.Write(row, 0, row.Length);
                }
            }
            string path = Path.Combine(Application.persistentDataPath, filename);
            using (BinaryWriter o = new BinaryWriter(File.Create(path)))
            {
                o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                byte[] header = new byte[13];
                Big(header, 0, w);
                Big(header, 4, h);
                header[8] = 8;
                header[9] = 2;
                Chunk(o, "IHDR", header);
                Chunk(o, "IDAT", raw.ToArray());
                Chunk(o, "IEND", new byte[0]);
            }
            Debug.Log("CaptureScreenshot: " + path);
        }

        static void Big(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static void Chunk(BinaryWriter o, string type, byte[] data)
        {
            byte[] b = new byte[4];
            Big(b, 0, data.Length);
            o.Write(b);
            byte[] body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
            data.CopyTo(body, 4);
            o.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (byte x in body)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            Big(b, 0, (int)~crc);
            o.Write(b);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Host.activeScene };
        public static void LoadScene(string sceneName) => Host.LoadScene(sceneName);
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] bytes;

        public byte[] data => bytes;
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        static readonly HttpClient client = new HttpClient();

        Task task;
        long received, total;
        string failure;
        Result outcome = Result.InProgress;

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            task = Task.Run(Fetch);
            return new UnityWebRequestAsyncOperation();
        }

        async Task Fetch()
        {
            try
            {
                using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                total = response.Content.Headers.ContentLength ?? 0;
                MemoryStream buffer = new MemoryStream();
                using (Stream s = await response.Content.ReadAsStreamAsync())
                {
                    byte[] chunk = new byte[16384];
                    int n;
                    while ((n = await s.ReadAsync(chunk)) > 0)
                    {
                        buffer.Write(chunk, 0, n);
                        received += n;
                    }
                }
                if (downloadHandler != null)
                {
                    downloadHandler.bytes = buffer.ToArray();
                }
                if (!response.IsSuccessStatusCode)
                {
                    failure = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    outcome = Result.ProtocolError;
                    return;
                }
                outcome = Result.Success;
            }
            catch (Exception e)
            {
                failure = e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
                outcome = Result.ConnectionError;
            }
        }

        bool isDone => task != null && task.IsCompleted;
        public Result result => isDone ? outcome : Result.InProgress;
        public string error => isDone ? failure : null;
        public float downloadProgress => isDone ? 1 : total > 0 ? (float)received / total : 0;
    }
}
