// A plain stand-in for Unity: the player loop a host program or a test drives, time, logging, the application, screen and scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>One thing an IMGUI call drew in a frame: "label", "button", "textfield", "slider".
    /// Rect is in screen pixels; Value is a slider's value, or 1 for a button drawn enabled (0 disabled).</summary>
    public sealed class GuiItem { public string Kind; public string Text; public Rect Rect; public float Value; }

    /// <summary>Unity's player loop, driven by a host program or a test.</summary>
    public static class Host
    {
        public static Action<string> SceneLoader;
        public static float FrameSeconds = 1f / 30f;
        public static bool QuitRequested;
        /// <summary>For tests: the editor outside play mode (Application.isPlaying false, Destroy refused).</summary>
        public static bool EditMode;

        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<Object> _toDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> _magic = new Dictionary<(Type, string), MethodInfo>();
        static string _pendingScene;
        static bool _initRan;
        internal static int _frame;
        internal static string _click;
        internal static Vector2? _clickAt;
        internal static (int n, string text)? _type;
        internal static (int n, float value)? _slide;
        static List<GuiItem> _drawn = new List<GuiItem>();

        public static IReadOnlyList<GuiItem> Drawn => _drawn;

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] once per process, then loads the scene at once.</summary>
        public static void Boot(string scene)
        {
            bool first = !_initRan;
            _initRan = true;
            if (first) RunInitMethods(RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadNow(scene);
            while (_pendingScene != null) { string s = _pendingScene; _pendingScene = null; LoadNow(s); }
            if (first) RunInitMethods(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Runs the init methods of one kind, after loading the program's own assemblies
        /// (a game assembly is otherwise loaded only when first used).</summary>
        static void RunInitMethods(RuntimeInitializeLoadType when)
        {
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            var seen = new HashSet<string>();
            while (queue.Count > 0)
                foreach (var r in queue.Dequeue().GetReferencedAssemblies())
                    if (File.Exists(Path.Combine(AppContext.BaseDirectory, r.Name + ".dll")) && seen.Add(r.Name))
                        try { queue.Enqueue(Assembly.Load(r)); } catch (IOException) { }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "UnityEngine")))
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == when)
                        m.Invoke(null, null);
            }
        }

        /// <summary>One frame: time; Start where due; Update; coroutines; OnGUI; then Destroys and a pending scene load.</summary>
        public static void Frame()
        {
            _frame++;
            // Time advances by the fixed FrameSeconds on every frame, so deltaTime never changes
            // here, whereas Unity's deltaTime follows real elapsed time and timeScale.
            Time.Advance(FrameSeconds);
            Keyboard.current.Step();
            for (bool any = true; any;)
            {
                any = false;
                foreach (var b in Behaviours())
                    if (!b._started && b.enabled && !b._destroyed) { b._started = any = true; Call(b, "Start"); }
            }
            // Only Start, Update and OnGUI are called by this loop; FixedUpdate and LateUpdate,
            // which Unity also calls every frame, never run here.
            foreach (var b in Behaviours())
                if (b._started && b.enabled && !b._destroyed) Call(b, "Update");
            foreach (var c in _coroutines.ToArray())
            {
                if (c._owner._destroyed) _coroutines.Remove(c);
                else if (!c._done && Ready(c)) Step(c);
            }
            GUI.BeginFrame(_clickAt);
            foreach (var b in Behaviours())
                if (b._started && b.enabled && !b._destroyed) { GUI.BeginCall(); Call(b, "OnGUI"); }
            _drawn = GUI._items;
            _click = null; _clickAt = null; _type = null; _slide = null;
            FlushDestroys();
            if (_pendingScene != null) { string s = _pendingScene; _pendingScene = null; LoadNow(s); }
        }

        /// <summary>Frames until that much game time has passed.</summary>
        public static void Run(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / FrameSeconds - 1e-4);
            for (int i = 0; i < n; i++) Frame();
        }

        public static void Press(string key) => Keyboard.current.Key(key)._press = true;
        public static void Hold(string key, bool down) => Keyboard.current.Key(key)._hold = down;

        static bool Clickable(Func<GuiItem, bool> match) => _drawn.Any(i => i.Kind == "button" && i.Value > 0f && match(i));

        /// <summary>The first enabled button whose text contains `text` returns true in the next OnGUI pass.</summary>
        public static bool Click(string text)
        {
            if (!Clickable(i => i.Text.Contains(text, StringComparison.Ordinal))) return false;
            _click = text;
            return true;
        }

        /// <summary>The same for the button whose drawn rect holds that point (screen pixels, from the top-left).</summary>
        public static bool ClickAt(float x, float y)
        {
            var p = new Vector2(x, y);
            if (!Clickable(i => i.Rect.Contains(p))) return false;
            _clickAt = p;
            return true;
        }

        public static bool Type(int n, string text)
        {
            if (_drawn.Count(i => i.Kind == "textfield") < n) return false;
            _type = (n, text);
            return true;
        }

        public static bool Slide(int n, float value)
        {
            if (_drawn.Count(i => i.Kind == "slider") < n) return false;
            _slide = (n, value);
            return true;
        }

        /// <summary>What the last frame drew, one line an item.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var i in _drawn)
            {
                string t = (i.Text ?? "").Replace("\n", " / ");
                string what = i.Kind == "button" ? "[" + t + "]" : i.Kind == "textfield" ? "field \"" + t + "\""
                            : i.Kind == "slider" ? "slider " + i.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "label " + t;
                sb.Append(what).Append(FormattableString.Invariant($"  ({i.Rect.x:0},{i.Rect.y:0},{i.Rect.width:0},{i.Rect.height:0})")).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>For tests: forgets every object (no callbacks), time, keys, GUI records, clicks and the scene.</summary>
        public static void Reset()
        {
            foreach (var go in _objects)
            {
                go._destroyed = true;
                foreach (var c in go._components) c._destroyed = true;
            }
            _objects.Clear(); _coroutines.Clear(); _toDestroy.Clear();
            _pendingScene = null; _frame = 0;
            _click = null; _clickAt = null; _type = null; _slide = null;
            _drawn = new List<GuiItem>();
            Time.Advance(0f, true);
            Keyboard.current.Clear();
            SceneManager._name = "";
            UnityEngine.Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            QuitRequested = EditMode = false;
        }

        // ---- objects ----

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (var go in _objects.ToArray())
            {
                if (go._destroyed) continue;
                if (go is T g) yield return g;
                foreach (var c in go.Components<T>()) yield return c;
            }
        }

        internal static List<MonoBehaviour> Behaviours() => Live<MonoBehaviour>().ToList();

        internal static void QueueDestroy(Object o) { if (!_toDestroy.Contains(o)) _toDestroy.Add(o); }

        static void FlushDestroys()
        {
            while (_toDestroy.Count > 0)
            {
                var list = _toDestroy.ToArray();
                _toDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go._components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.transform._destroyed = go._destroyed = true;
                _objects.Remove(go);
                go.transform.parent?._children.Remove(go.transform);
            }
            else if (o is Component c)
            {
                if (c is Transform) return;   // a Transform goes only with its GameObject
                // Only OnDestroy is called; Unity first calls OnDisable on an enabled behaviour
                // that is being destroyed, which never happens here.
                if (c is MonoBehaviour mb) Call(mb, "OnDestroy");
                c._destroyed = true;
                c.gameObject._components.Remove(c);
                _coroutines.RemoveAll(k => k._owner == c);
            }
            else o._destroyed = true;
        }

        internal static void RequestScene(string name) => _pendingScene = name;

        static void LoadNow(string name)
        {
            foreach (var go in _objects.ToArray())
                if (!go._destroyed && go.transform.parent == null && !go._keep) DestroyNow(go);
            SceneManager._name = name;
            SceneLoader?.Invoke(name);
        }

        /// <summary>Calls a message method (Awake, Update, ...) if the script has one; an exception is logged.</summary>
        internal static void Call(MonoBehaviour b, string method)
        {
            var t = b.GetType();
            if (!_magic.TryGetValue((t, method), out var m))
            {
                for (var k = t; m == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                    m = k.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                _magic[(t, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { _owner = owner };
            c._stack.Push(routine);
            _coroutines.Add(c);
            Step(c);
            return c;
        }

        static bool Ready(Coroutine c)
        {
            switch (c._wait)
            {
                case WaitForSeconds _: return Time._time >= c._until;
                case UnityWebRequestAsyncOperation op: return op.isDone;
                case Coroutine other: return other._done;
                default: return _frame > c._frame;
            }
        }

        /// <summary>Runs the innermost iterator to its next wait; a nested one finishes before the outer resumes.</summary>
        static void Step(Coroutine c)
        {
            while (c._stack.Count > 0)
            {
                var top = c._stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!more) { c._stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { c._stack.Push(inner); continue; }
                c._wait = top.Current;
                c._frame = _frame;
                if (c._wait is WaitForSeconds w) c._until = Time._time + w._seconds;
                return;
            }
            c._done = true;
            _coroutines.Remove(c);
        }
    }

    public static class Time
    {
        internal static double _time;
        public static float time => (float)_time;
        public static float deltaTime { get; private set; }
        /// <summary>
        /// There is no timeScale here, so unscaledTime and unscaledDeltaTime are always equal to
        /// time and deltaTime.
        /// </summary>
        public static float unscaledTime => (float)_time;
        public static float unscaledDeltaTime => deltaTime;

        internal static void Advance(float dt, bool reset = false)
        {
            if (reset) _time = 0;
            _time += dt;
            deltaTime = dt;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>Logs print to standard output and go to Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void Log(object message) => Emit(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Emit(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogException(Exception exception) =>
            Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);

        static void Emit(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? condition : type + ": " + condition + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
            Application.Raise(condition, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        /// <summary>
        /// Always false here; Unity returns true when the game is running in the editor.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => !Host.EditMode;
        /// <summary>
        /// This is a fixed string, while Unity returns the application version set in the project's
        /// settings.
        /// </summary>
        public static string version => "1.0";

        /// <summary>PERSISTENT_DATA_PATH, or a folder under the user's local app data.</summary>
        public static string persistentDataPath { get { string p = DataPath; Directory.CreateDirectory(p); return p; } }

        internal static string DataPath
        {
            get
            {
                // The path comes from this environment variable or from local app data, not from
                // Unity's folder named after the company and product, and the persistentDataPath
                // getter creates the folder when it reads it.
                string p = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                return string.IsNullOrEmpty(p) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuataZo") : p;
            }
        }

        /// <summary>Calls OnApplicationQuit on every live behaviour and sets Host.QuitRequested.</summary>
        public static void Quit()
        {
            // Quit only sets a flag, and frames keep running until the host checks QuitRequested,
            // whereas a built Unity player exits after OnApplicationQuit.
            foreach (var b in Host.Behaviours()) Host.Call(b, "OnApplicationQuit");
            Host.QuitRequested = true;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    /// <summary>1920x1080 until SetResolution says otherwise.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            // The new size takes effect at once; Unity applies a resolution change only when the
            // current frame has finished.
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// This is always 1920x1080, while Unity reports the native resolution of the actual
        /// monitor.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// The value is only stored, and nothing here paces frames by it as Unity does.
        /// </summary>
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>Editor-only drawing: nothing happens.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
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
        internal static string _name = "";
        public static Scene GetActiveScene() => new Scene { name = _name };

        /// <summary>Loads at the end of the frame: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene(string sceneName) => Host.RequestScene(sceneName);
    }
}
