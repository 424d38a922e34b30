// Stand-in for the Unity engine, written from the game's calls: the console log, the application
// (platform, language, URLs, quit), and Resources, read from the game's Resources folder that is
// shipped next to the build.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object _gate = new object();

        public static void Log(object message) => Write(null, message);
        public static void Log(object message, Object context) => Write(null, message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);

        private static void Write(string prefix, object message)
        {
            lock (_gate) Console.Out.WriteLine(prefix + (message ?? "Null"));
        }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17 }

    public enum SystemLanguage { English = 10, Italian = 21, Spanish = 34, Unknown = 42 }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub, whereas Unity gives false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>
        /// WebGLPlayer is never returned here: any system that is neither Windows nor macOS counts
        /// as LinuxPlayer, whereas Unity reports the real platform.
        /// </summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        public static SystemLanguage systemLanguage
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "it": return SystemLanguage.Italian;
                    case "es": return SystemLanguage.Spanish;
                    case "en": return SystemLanguage.English;
                    default: return SystemLanguage.Unknown;
                }
            }
        }

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.HasScene(levelName);

        /// <summary>Nothing is opened here: the URL is printed.</summary>
        public static void OpenURL(string url) => Console.Out.WriteLine("OpenURL: " + url);

        public static void Quit() => Engine.Quit();
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; }
    }

    public static class Resources
    {
        /// <summary>The folder Resources.Load reads; the game's Resources folder next to the build.</summary>
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            // Any type other than TextAsset gives null here, while Unity's Resources.Load loads
            // every kind of asset.
            if (typeof(T) != typeof(TextAsset) || string.IsNullOrEmpty(path)) return null;
            string dir = Path.GetDirectoryName(Path.Combine(Root, path));
            if (!Directory.Exists(dir)) return null;
            foreach (string file in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
                return (T)(Object)new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
            return null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll<T>(true, true).ToArray();
    }
}
