// Engine stand-in: time, input, application, log, screen, preferences and the script attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Host;

namespace UnityEngine {
    public static class Time {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// This is the sum of the stepped frame times, so it moves only when the loop steps.
        /// Unity's realtimeSinceStartup reads the real clock instead.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0; frameCount = 0; timeScale = 1f; }
        internal static void Advance(float dt) {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum KeyCode {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keys and pointer as the start program feeds them: a key pressed shows down for one
    /// frame, held until released, and up for the frame after its release.</summary>
    public static class Input {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly object gate = new object();
        public static Vector3 mousePosition { get; private set; }
        public static bool simulateMouseWithTouches { get; set; } = true;
        public static bool GetKey(KeyCode k) { lock (gate) return held.Contains(k); }
        public static bool GetKeyDown(KeyCode k) { lock (gate) return down.Contains(k); }
        public static bool GetKeyUp(KeyCode k) { lock (gate) return up.Contains(k); }
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        /// <summary>
        /// An unknown key name becomes KeyCode.None, so the string overloads return false. Unity
        /// throws an ArgumentException for an unknown key name.
        /// </summary>
        static KeyCode Parse(string name) => Enum.TryParse(name, true, out KeyCode k) ? k : KeyCode.None;

        public static void Press(KeyCode k) { lock (gate) { if (held.Add(k)) down.Add(k); } }
        public static void Release(KeyCode k) { lock (gate) { if (held.Remove(k)) up.Add(k); } }
        public static void SetMousePosition(Vector3 p) => mousePosition = p;
        internal static void EndFrame() { lock (gate) { down.Clear(); up.Clear(); } }
        internal static void Reset() { lock (gate) { held.Clear(); down.Clear(); up.Clear(); } mousePosition = Vector3.zero; }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application {
        public static string persistentDataPath {
            get { Directory.CreateDirectory(Engine.PersistentDataPath); return Engine.PersistentDataPath; }
        }
        /// <summary>
        /// This always gives LinuxPlayer, whereas Unity reports the platform it actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        /// <summary>Raised for every log line (the tests read it).</summary>
        public static event Action<string, string, LogType> logMessageReceived;
        internal static void RaiseLog(string message, string trace, LogType type) => logMessageReceived?.Invoke(message, trace, type);
        public static void Quit() => Engine.QuitRequested = true;
        /// <summary>
        /// The exit code is ignored in this stub, whereas Unity passes it to the process when it
        /// exits.
        /// </summary>
        public static void Quit(int exitCode) => Engine.QuitRequested = true;
        /// <summary>The desktop player holds every authorization.</summary>
        public static bool HasUserAuthorization(UserAuthorization mode) => true;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) { var op = new AsyncOperation(); op.Complete(); return op; }
    }

    public static class Debug {
        static readonly object gate = new object();
        /// <summary>False keeps log lines off the console (they still reach logMessageReceived).</summary>
        public static bool echo = true;
        static void Write(LogType type, object message) {
            string text = message is null ? "Null" : message.ToString();
            string line = type switch { LogType.Warning => "Warning: " + text, LogType.Error => "Error: " + text, LogType.Exception => "Exception: " + text, _ => text };
            if (echo) lock (gate) Console.Out.WriteLine(line);
            Application.RaiseLog(text, "", type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here and in the other overloads that take one, whereas
        /// Unity uses it to highlight that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception ex) => Write(LogType.Exception, ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
        public static void LogException(Exception ex, Object context) => LogException(ex);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
    }

    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static class Screen {
        /// <summary>
        /// Width and height are fixed values that callers may overwrite in this stub. In Unity both
        /// are read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor {
        /// <summary>The cursor's picture, by texture name (null for the system arrow).</summary>
        public static string current { get; private set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode mode) => current = texture?.name;
    }

    /// <summary>Preferences kept in a file under persistentDataPath, one "key=type:value" a line.</summary>
    public static class PlayerPrefs {
        static Dictionary<string, string> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
        static Dictionary<string, string> Values {
            get {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (System.IO.File.Exists(File))
                    foreach (string l in System.IO.File.ReadAllLines(File)) {
                        int i = l.IndexOf('=');
                        if (i > 0) values[l.Substring(0, i)] = l.Substring(i + 1);
                    }
                return values;
            }
        }
        internal static void Forget() => values = null;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int def = 0) => Values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : def;
        /// <summary>
        /// Every SetInt rewrites the whole file at once, whereas Unity keeps changes in memory
        /// until Save is called or the application quits.
        /// </summary>
        public static void SetInt(string key, int value) { Values[key] = value.ToString(); Save(); }
        public static void Save() => System.IO.File.WriteAllLines(File, Values.Select(p => p.Key + "=" + p.Value));
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
}

namespace UnityEngine.SceneManagement {
    public enum LoadSceneMode { Single, Additive }
    public struct Scene {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }
    public static class SceneManager {
        /// <summary>At the end of the frame, as the engine does.</summary>
        public static void LoadScene(string sceneName) => Engine.RequestScene(sceneName);
        /// <summary>
        /// The mode is ignored, so Additive also replaces the current scene, unlike Unity, which
        /// adds the new scene to the loaded ones.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.RequestScene(sceneName);
        /// <summary>
        /// An out-of-range build index does nothing here, silently, whereas Unity logs an error for
        /// it.
        /// </summary>
        public static void LoadScene(int buildIndex) { if (buildIndex >= 0 && buildIndex < Engine.SceneBuilders.Count) Engine.RequestScene(Engine.SceneBuilders.Keys.ElementAt(buildIndex)); }
        public static Scene GetActiveScene() => new Scene { name = Engine.ActiveScene, buildIndex = Engine.SceneBuilders.Keys.ToList().IndexOf(Engine.ActiveScene) };
    }
}
