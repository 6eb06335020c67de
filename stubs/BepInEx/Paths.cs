// Stand-in for the plugin loader's (BepInEx's) Paths, written from the plugin's callers.
// The host names its data folder with SetDataFolder; the loader's folders lie under it:
// <folder>/BepInEx/plugins and <folder>/BepInEx/config. Until then they lie under the current directory.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths()
        {
            Place(Directory.GetCurrentDirectory());
        }

        // The host's data folder (the folder that holds BepInEx/).
        public static string DataFolder { get; private set; }

        public static string BepInExRootPath { get; private set; }

        public static string PluginPath { get; private set; }

        public static string ConfigPath { get; private set; }

        // Host API: puts the loader's folders under folder and creates them.
        public static void SetDataFolder(string folder)
        {
            Place(Path.GetFullPath(folder));
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(ConfigPath);
        }

        private static void Place(string folder)
        {
            DataFolder = folder;
            BepInExRootPath = Path.Combine(folder, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
