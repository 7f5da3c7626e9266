// Stand-in for the Unity engine: the frame loop, scenes, input and the typed-command host (no renderer, audio or editor is rebuilt).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Host
    {
        public static string DataRoot = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<MonoBehaviour> pendingAwake = new List<MonoBehaviour>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        internal static Touch[] touches = new Touch[0];
        internal static bool inFrame, loading;
        internal static int frames;
        internal static string activeScene = "", pendingScene;
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        // As Unity loads a scene: every object goes, then Awake runs once the builder is done.
        public static void LoadScene(string name)
        {
            if (inFrame)
            {
                pendingScene = name;
                return;
            }
            if (!scenes.TryGetValue(name, out Action build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been registered");
                return;
            }
            if (Environment.GetEnvironmentVariable("AppData") == null)
            {
                Environment.SetEnvironmentVariable("AppData", Path.Combine(DataRoot, "AppData", "Roaming"));
            }
            DestroyAll();
            activeScene = name;
            loading = true;
            try
            {
                build();
            }
            finally
            {
                loading = false;
            }
            MonoBehaviour[] built = pendingAwake.ToArray();
            pendingAwake.Clear();
            foreach (MonoBehaviour mb in built)
            {
                if (mb && mb.gameObject.activeInHierarchy)
                {
                    Awake(mb);
                }
            }
            // As in Unity, the scene's first frame runs before any input.
            RunFrame();
        }

        public static void RunFrame()
        {
            inFrame = true;
            frames++;
            MonoBehaviour[] all = objects.ToArray().SelectMany(o => o.components.OfType<MonoBehaviour>().ToArray()).ToArray();
            foreach (MonoBehaviour mb in all)
            {
                if (Runs(mb) && !mb.started)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in all)
            {
                if (Runs(mb) && mb.started)
                {
                    Call(mb, "Update");
                }
            }
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (!c.done && frames >= c.frame && Time.time >= c.until - 1e-5f)
                {
                    Step(c);
                }
            }
            coroutines.RemoveAll(c => c.done);
            Physics.Step(Time.deltaTime);
            while (pendingDestroy.Count > 0)
            {
                Object[] dying = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in dying)
                {
                    DestroyNow(o);
                }
            }
            inFrame = false;
            // A frame also lets a moment of real time pass, so loopback replies arrive during a wait.
            System.Threading.Thread.Sleep(1);
            if (pendingScene != null)
            {
                string scene = pendingScene;
                pendingScene = null;
                LoadScene(scene);
            }
        }

        public static void Wait(float seconds)
        {
            for (int i = (int)Math.Round(seconds * 60); i > 0; i--)
            {
                RunFrame();
            }
        }

        public static void Reset()
        {
            inFrame = loading = false;
            DestroyAll();
            held.Clear();
            down.Clear();
            touches = new Touch[0];
            frames = 0;
            activeScene = "";
            pendingScene = null;
            Screen.width = 1920;
            Screen.height = 1080;
            GUIUtility.systemCopyBuffer = "";
        }

        public static void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null && Execute(line))
            {
            }
        }

        public static bool Execute(string commandLine)
        {
            string[] p = commandLine.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0)
            {
                return true;
            }
            string rest = p.Length > 1 ? p[1].Trim() : "";
            string[] args = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg1 = args.Length > 1 ? args[1].Trim() : "";
            try
            {
                switch (p[0])
                {
                    case "quit":
                        return false;
                    case "click":
                        Click(rest);
                        break;
                    case "type":
                        Find<InputField>(args[0], f => f.text = arg1);
                        break;
                    case "slide":
                        Find<Slider>(args[0], s => s.value = Number(arg1));
                        break;
                    case "key":
                        Key(args[0], args.Length > 1 ? Number(arg1) : 0);
                        break;
                    case "swipe":
                        Swipe(new Vector2(Number(args[0]), Number(arg1)));
                        break;
                    case "screen":
                        int width = int.Parse(args[0]);
                        Screen.height = int.Parse(arg1);
                        Screen.width = width;
                        break;
                    case "wait":
                        Wait(Number(rest));
                        break;
                    case "menu":
                        Menu(args[0], arg1);
                        break;
                    case "show":
                        foreach (GameObject go in rest == "" ? objects.Where(o => o.transform.parent is null && o.activeSelf).ToArray() : new[] { Named(rest, false) })
                        {
                            if (go != null)
                            {
                                Show(go, 0);
                            }
                        }
                        break;
                    case "clipboard":
                        Console.Out.WriteLine(GUIUtility.systemCopyBuffer);
                        break;
                    default:
                        Console.Out.WriteLine("Unknown command: " + p[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return true;
        }

        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static GameObject Named(string name, bool inactiveToo)
        {
            List<GameObject> live = objects.Where(o => inactiveToo || o.activeInHierarchy).OrderBy(o => o.activeInHierarchy ? 0 : 1).ToList();
            GameObject go = live.FirstOrDefault(o => o.name == name) ?? live.FirstOrDefault(o => (o.name ?? "").StartsWith(name, StringComparison.Ordinal));
            if (go is null)
            {
                Console.Out.WriteLine("No " + (inactiveToo ? "" : "active ") + "object named '" + name + "'");
            }
            return go;
        }

        static void Find<T>(string name, Action<T> act) where T : Component
        {
            GameObject go = Named(name, false);
            T c = go?.GetComponent<T>();
            if (c is null && go is not null)
            {
                Console.Out.WriteLine(go.name + " has no " + typeof(T).Name);
            }
            else if (c is not null)
            {
                act(c);
            }
        }

        static void Click(string name)
        {
            GameObject go = Named(name, false);
            if (go is null)
            {
                return;
            }
            Button button = go.GetComponent<Button>();
            IPointerDownHandler[] handlers = go.GetComponents<IPointerDownHandler>();
            if (button is not null)
            {
                if (button.interactable && button.enabled)
                {
                    button.onClick.Invoke();
                }
                else
                {
                    Console.Out.WriteLine(go.name + " is not interactable");
                }
            }
            else if (handlers.Length == 0)
            {
                Console.Out.WriteLine("Nothing to click on " + go.name);
            }
            foreach (IPointerDownHandler h in button is null ? handlers : new IPointerDownHandler[0])
            {
                h.OnPointerDown(new PointerEventData(EventSystem.current));
            }
        }

        static void Key(string name, float seconds)
        {
            if (!Enum.TryParse(name, true, out KeyCode key))
            {
                Console.Out.WriteLine("Unknown key: " + name);
                return;
            }
            held.Add(key);
            down.Add(key);
            for (int i = Math.Max(1, (int)Math.Round(seconds * 60)); i > 0; i--)
            {
                RunFrame();
                down.Remove(key);
            }
            held.Remove(key);
        }

        static void Swipe(Vector2 delta)
        {
            Vector2 from = new Vector2(Screen.width / 2f, Screen.height / 2f);
            foreach (Touch t in new[] { new Touch { phase = TouchPhase.Began, position = from }, new Touch { phase = TouchPhase.Moved, position = from + delta }, new Touch { phase = TouchPhase.Ended, position = from + delta } })
            {
                touches = new[] { t };
                RunFrame();
            }
            touches = new Touch[0];
        }

        static void Menu(string name, string label)
        {
            GameObject go = Named(name, true);
            if (go is null)
            {
                return;
            }
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
            {
                for (Type t = mb.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.GetCustomAttributes<ContextMenu>().Any(a => a.menuItem == label));
                    if (m != null)
                    {
                        Invoke(mb, m);
                        return;
                    }
                }
            }
            Console.Out.WriteLine("No menu item '" + label + "' on " + go.name);
        }

        static void Show(GameObject go, int depth)
        {
            StringBuilder s = new StringBuilder(new string(' ', depth * 2) + go.name?.Replace("\n", "\\n"));
            Text text = go.GetComponent<Text>();
            InputField input = go.GetComponent<InputField>();
            Image image = go.GetComponent<Image>();
            Button button = go.GetComponent<Button>();
            Slider slider = go.GetComponent<Slider>();
            if (text is not null)
            {
                s.Append(" text=\"" + text.text.Replace("\n", "\\n") + "\"");
            }
            if (input is not null)
            {
                s.Append(" input=\"" + input.text + "\"");
            }
            if (image is not null)
            {
                s.Append(" image=" + image.color + (image.fillAmount < 1 ? " fill=" + Mathf.F2(image.fillAmount) : ""));
            }
            if (button is not null)
            {
                s.Append(button.interactable ? " button" : " button(disabled)");
            }
            if (slider is not null)
            {
                s.Append(" slider=" + slider.value.ToString(CultureInfo.InvariantCulture));
            }
            Console.Out.WriteLine(s + " pos=" + go.transform.position);
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    Show(child.gameObject, depth + 1);
                }
            }
        }

        static bool Runs(MonoBehaviour mb) => mb && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static void Call(MonoBehaviour mb, string name)
        {
            Type type = mb.GetType();
            if (!methods.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[(type, name)] = m;
            }
            if (m != null)
            {
                Invoke(mb, m);
            }
        }

        static void Invoke(MonoBehaviour mb, MethodInfo m)
        {
            try
            {
                m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        static void Awake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake");
            }
        }

        internal static void TryAwake(MonoBehaviour mb)
        {
            if (loading)
            {
                pendingAwake.Add(mb);
            }
            else if (mb.gameObject.activeInHierarchy)
            {
                Awake(mb);
            }
        }

        internal static void AwakeTree(GameObject go)
        {
            if (loading || !go || !go.activeInHierarchy)
            {
                return;
            }
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
            {
                if (mb)
                {
                    Awake(mb);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                AwakeTree(child.gameObject);
            }
        }

        internal static void StopInactive()
        {
            foreach (Coroutine c in coroutines)
            {
                if (!c.owner || !c.owner.gameObject.activeInHierarchy)
                {
                    c.done = true;
                }
            }
        }

        internal static void Step(Coroutine c)
        {
            if (!c.owner || !c.owner.gameObject.activeInHierarchy)
            {
                c.done = true;
                return;
            }
            try
            {
                if (!c.routine.MoveNext())
                {
                    c.done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                c.done = true;
                return;
            }
            object y = c.routine.Current;
            c.frame = frames + 1;
            // Only a WaitForSeconds delays the next step here; any other yielded value, such as
            // another coroutine or an IEnumerator, resumes this coroutine on the next frame,
            // whereas Unity waits for a yielded coroutine to finish first.
            c.until = y is WaitForSeconds w ? Time.time + w.seconds : 0;
        }

        internal static void DestroyNow(Object o)
        {
            if (!o)
            {
                return;
            }
            if (o is GameObject go)
            {
                if (go.dying)
                {
                    return;
                }
                go.dying = true;
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.awoken && mb)
                    {
                        Call(mb, "OnDestroy");
                    }
                }
                foreach (Transform child in go.transform.children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                }
                go.destroyed = true;
                go.transform.parentT?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is Transform)
                {
                    // Destroying a Transform is ignored silently in this stub, while Unity refuses
                    // it and logs an error.
                    return;
                }
                c.destroyed = true;
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    Call(mb, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
            }
            else
            {
                o.destroyed = true;
            }
        }

        static void DestroyAll()
        {
            foreach (GameObject go in objects.Where(o => o.transform.parent is null).ToArray())
            {
                DestroyNow(go);
            }
            objects.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            pendingAwake.Clear();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Always 1/60 of a second in this stub, unlike Unity, where it is the measured length of
        /// the last frame.
        /// </summary>
        public static float deltaTime => 1 / 60f;
        /// <summary>
        /// Derived from the frame count alone, so 30 frames give 0.5 seconds; Unity's Time.time
        /// instead follows elapsed game time scaled by its time scale.
        /// </summary>
        public static float time => (float)(Host.frames / 60.0);
        /// <summary>
        /// The same frame-based value as time in this stub, unlike Unity, where it follows the real
        /// clock.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount => Host.frames;
    }

    public static class Screen
    {
        /// <summary>
        /// Stays at 1920 by 1080 unless the host's screen command or Reset sets it, unlike Unity,
        /// which reports the actual display or window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Host.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Host.down.Contains(key);
        public static Touch[] touches => (Touch[])Host.touches.Clone();
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    /// <summary>
    /// Only position and phase exist in this stub; Unity's Touch also carries fields such as
    /// fingerId and deltaPosition.
    /// </summary>
    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>
    /// Only a subset of Unity's key codes is defined here, so other key names fail to parse in the
    /// key command.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        LeftShift = 304
    }
}
