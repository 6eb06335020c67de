// Stand-in for the Unity engine's Application, Debug and PlayerPrefs, written from the plugin's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>A normal (graphical) run, so the plugin loads its textures.</summary>
        public static bool isBatchMode
        {
            get { return false; }
        }

        /// <summary>Opening a browser is shown to the host as "open URL &lt;address&gt;".</summary>
        public static void OpenURL(string url)
        {
            EngineHost.Print("open URL " + url);
        }
    }

    /// <summary>The engine log; its lines go to the host as well.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            EngineHost.Print(message == null ? "Null" : message.ToString());
        }

        public static void LogWarning(object message)
        {
            EngineHost.Print("warning: " + (message == null ? "Null" : message.ToString()));
        }

        public static void LogError(object message)
        {
            EngineHost.Print("error: " + (message == null ? "Null" : message.ToString()));
        }
    }

    /// <summary>Player preferences, kept in memory for the run (EngineHost.Reset clears them).</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

        public static string GetString(string key, string defaultValue)
        {
            object v;
            return s_values.TryGetValue(key, out v) && v is string s ? s : defaultValue;
        }

        public static string GetString(string key)
        {
            return GetString(key, "");
        }

        public static void SetString(string key, string value)
        {
            s_values[key] = value ?? "";
        }

        public static int GetInt(string key, int defaultValue)
        {
            object v;
            return s_values.TryGetValue(key, out v) && v is int i ? i : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            s_values[key] = value;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            object v;
            return s_values.TryGetValue(key, out v) && v is float f ? f : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            s_values[key] = value;
        }

        public static bool HasKey(string key)
        {
            return s_values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            s_values.Remove(key);
        }

        public static void DeleteAll()
        {
            s_values.Clear();
        }
    }
}
