// Stand-in for the plugin loader's (BepInEx's) ManualLogSource, written from the plugin's callers.
// Each message becomes one line "[Info   : <source>] message" (Warning likewise) printed through the engine host.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        private void Write(string level, object data)
        {
            UnityEngine.EngineHost.Print("[" + level.PadRight(7) + ": " + SourceName + "] " + data);
        }
    }
}
