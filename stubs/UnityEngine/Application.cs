// Stand-in for the Unity engine's Application, Debug and PlayerPrefs, written from the plugin's callers.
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
        public static void LogWarning(object message)
        {
            EngineHost.Print("warning: " + (message == null ? "Null" : message.ToString()));
        }

        public static void LogError(object message)
        {
            EngineHost.Print("error: " + (message == null ? "Null" : message.ToString()));
        }
    }

    /// <summary>Player preferences. Nothing here stores one (no caller sets a preference), so every key has its default.</summary>
    public static class PlayerPrefs
    {
        public static string GetString(string key, string defaultValue)
        {
            return defaultValue;
        }
    }
}
