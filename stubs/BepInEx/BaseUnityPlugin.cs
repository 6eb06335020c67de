// Stand-in for the plugin loader's (BepInEx's) BaseUnityPlugin, written from the plugin's callers.
// A plugin is a component; when it is created (before its Awake) it gets its Info, its Config file
// <ConfigPath>/<GUID>.cfg and a Logger named after the plugin.
using System;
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
            // Loaded by the Chainloader: its PluginInfo is waiting; created some other way: a fresh one.
            PluginInfo info = Chainloader.TakePending(GetType());
            if (info == null)
            {
                BepInPlugin metadata = BepInPlugin.FromType(GetType());
                if (metadata == null)
                {
                    throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
                }
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"), false, info.Metadata);
        }

        public PluginInfo Info { get; private set; }

        public ConfigFile Config { get; private set; }

        protected ManualLogSource Logger { get; private set; }
    }
}
