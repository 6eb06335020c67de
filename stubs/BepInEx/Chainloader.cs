// Stand-in for the plugin loader's (BepInEx's) Chainloader, written from the plugin's callers.
// The host loads a plugin type with LoadPlugin: its [BepInPlugin] metadata is read, a GameObject is made
// for it and the plugin component added (which runs Awake), and it is listed in PluginInfos by GUID.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static PluginInfo _pending;

        // Loaded plugins by GUID.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host API: loads one plugin type and returns its PluginInfo (the existing one if that GUID is loaded).
        // location: where its DLL lies (default: where its assembly was loaded from).
        public static PluginInfo LoadPlugin(Type pluginType, string location = null)
        {
            if (pluginType == null)
            {
                throw new ArgumentNullException(nameof(pluginType));
            }
            if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
            {
                throw new ArgumentException(pluginType.FullName + " is not a plugin (a concrete BaseUnityPlugin).");
            }
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin), false);
            if (metadata == null || string.IsNullOrEmpty(metadata.GUID))
            {
                throw new ArgumentException(pluginType.FullName + " has no [BepInPlugin] attribute with a GUID.");
            }
            PluginInfo existing;
            if (PluginInfos.TryGetValue(metadata.GUID, out existing))
            {
                return existing;
            }

            var info = new PluginInfo { Metadata = metadata, Location = location ?? pluginType.Assembly.Location };
            // Listed before Awake runs, as the loader lists every plugin before starting it.
            PluginInfos[metadata.GUID] = info;
            _pending = info;
            try
            {
                var host = new GameObject(metadata.Name ?? metadata.GUID);
                host.AddComponent(pluginType);
            }
            catch
            {
                PluginInfos.Remove(metadata.GUID);
                throw;
            }
            finally
            {
                _pending = null;
            }
            return info;
        }

        // Host API (tests): forgets every loaded plugin.
        public static void Reset()
        {
            PluginInfos.Clear();
        }

        // The PluginInfo of the plugin component that LoadPlugin is creating.
        internal static PluginInfo TakePending()
        {
            PluginInfo info = _pending;
            _pending = null;
            return info;
        }
    }
}
