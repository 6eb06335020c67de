// Stand-in for the plugin loader's (BepInEx's) PluginInfo, written from the plugin's callers:
// what the loader knows about one loaded plugin (its [BepInPlugin] metadata, its component, its assembly's path).
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        // The full path of the plugin's assembly.
        public string Location { get; set; }
    }
}
