// Stand-in for the plugin loader's (BepInEx's) Paths, written from the plugin's callers.
// The host names its data folder with SetDataFolder; the loader's folders lie under it:
// <folder>/BepInEx/plugins and <folder>/BepInEx/config.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath { get; private set; }

        public static string ConfigPath { get; private set; }

        // Host API: puts the loader's folders under folder and creates them.
        public static void SetDataFolder(string folder)
        {
            string root = Path.Combine(Path.GetFullPath(folder), "BepInEx");
            PluginPath = Path.Combine(root, "plugins");
            ConfigPath = Path.Combine(root, "config");
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
