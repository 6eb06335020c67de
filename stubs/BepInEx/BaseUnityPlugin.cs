// Stand-in for the plugin loader's (BepInEx's) BaseUnityPlugin, written from the plugin's callers.
// A plugin is a component made by the Chainloader; when it is created (before its Awake) it gets its Info,
// its Config file <ConfigPath>/<GUID>.cfg and a Logger named after the plugin.
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            PluginInfo info = Chainloader.TakePending();
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; private set; }

        public ConfigFile Config { get; private set; }

        protected ManualLogSource Logger { get; private set; }
    }
}
