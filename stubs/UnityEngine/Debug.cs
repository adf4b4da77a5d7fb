// Stand-in for the Unity engine: Debug (console output), Application, Resources.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1, WindowsEditor = 7 }

    public static class Debug
    {
        public static bool isDebugBuild => true;
        public static void Log(object message) => Console.WriteLine("[Info   : Unity] " + message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity] " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity] " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => EngineLoop.Report(exception);
        public static void LogException(Exception exception, Object context) => EngineLoop.Report(exception);
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogError("Assertion failed: " + message); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
        /// <summary>
        /// Break does nothing here, unlike Unity, where it pauses the editor.
        /// </summary>
        public static void Break() { }
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static string version => "1.0";
        public static string unityVersion => "2022.3.0f1";
        public static string productName => "REPO";
        public static string companyName => "";
        public static string dataPath => System.IO.Path.Combine(Environment.CurrentDirectory, "Data");
        public static string persistentDataPath => Environment.CurrentDirectory;
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        /// <summary>
        /// Both Quit overloads do nothing here, unlike Unity, where they close the player, so the
        /// host keeps running frames after a call.
        /// </summary>
        public static void Quit() { }
        public static void Quit(int exitCode) { }
    }

    public enum SystemLanguage { English = 10, Japanese = 22, Unknown = 42 }

    public static class Resources
    {
        // Finds a live object of the type whose name is the path's last segment (or the whole path), inactive ones too.
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int slash = path.LastIndexOf('/');
            string last = slash >= 0 ? path.Substring(slash + 1) : path;
            Object fallback = null;
            foreach (var o in Object.Registry.Values)
            {
                if (!type.IsInstanceOfType(o)) continue;
                if (o.name == path) return o;
                if (fallback == null && o.name == last && (!(o is GameObject g) || g.transform.parent == null)) fallback = o;
            }
            return fallback;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = path.TrimEnd('/');
            return Object.Registry.Values.OfType<T>().Where(o => prefix.Length == 0 || o.name.StartsWith(prefix)).ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Registry.Values.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Registry.Values.Where(type.IsInstanceOfType).ToArray();
        /// <summary>
        /// Nothing is unloaded here and the returned operation already reports done with progress
        /// 1, unlike Unity, which frees unreferenced assets over time.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        public static void UnloadAsset(Object assetToUnload) { }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
    }
}
