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
        private static Type _pendingType;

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
            BepInPlugin metadata = BepInPlugin.FromType(pluginType);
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
            _pendingType = pluginType;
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
                _pendingType = null;
            }
            if (info.Instance == null)
            {
                PluginInfos.Remove(metadata.GUID);
                throw new InvalidOperationException("The component of " + pluginType.FullName + " was not created.");
            }
            return info;
        }

        // Host API (tests): forgets every loaded plugin.
        public static void Reset()
        {
            PluginInfos.Clear();
            _pending = null;
            _pendingType = null;
        }

        // The PluginInfo waiting for the plugin component of this type that is being created, if any.
        internal static PluginInfo TakePending(Type pluginType)
        {
            if (_pending == null || _pendingType != pluginType)
            {
                return null;
            }
            PluginInfo info = _pending;
            _pending = null;
            _pendingType = null;
            return info;
        }
    }
}
