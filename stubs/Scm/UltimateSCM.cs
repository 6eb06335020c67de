// Stand-in for the companion plugin Ultimate SCM (GUID Cynotix.UltimateSCM, assembly Ultimate_SCM), written from
// the plugin's callers (SCMPanel, Integration): mods register the console command of their panel with it
// (PanelAPI), it keeps the registrations (ExternalPanelRegistry) and lists them on its own panel (UI.ConfigPanel).
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace UltimateSCM
{
    [BepInPlugin("Cynotix.UltimateSCM", "Ultimate SCM", "1.4.2")]
    public sealed class ScmPlugin : BaseUnityPlugin
    {
        internal static ScmPlugin Instance;

        private void Awake()
        {
            Instance = this;
            gameObject.AddComponent<UI.ConfigPanel>();
        }

        internal void Log(string message)
        {
            Logger.LogInfo(message);
        }
    }

    // One registered panel: the command that opens it and what the panel shows of its mod.
    public sealed class SCMRegistration
    {
        public string SourcePluginGuid, Command, Name, Description, Version, IconPath;
        public bool AdminOnly;

        public Texture2D IconTexture { get; set; }
    }

    public static class ExternalPanelRegistry
    {
        // By command.
        public static readonly Dictionary<string, SCMRegistration> Registrations = new Dictionary<string, SCMRegistration>(StringComparer.OrdinalIgnoreCase);

        // Goes up with every change, so readers know when to read again.
        public static int Revision { get; private set; }

        internal static void Add(SCMRegistration registration)
        {
            Registrations[registration.Command] = registration;
            Revision++;
        }
    }

    public static class PanelAPI
    {
        // Registers a mod's panel command; the mod is the loaded plugin whose type lives in the assembly.
        public static void RegisterPanelForAssembly(string command, bool adminOnly, Assembly assembly)
        {
            var r = new SCMRegistration { Command = command.Trim(), AdminOnly = adminOnly, Name = assembly.GetName().Name };
            foreach (PluginInfo p in Chainloader.PluginInfos.Values)
            {
                if (p.Instance != null && p.Instance.GetType().Assembly == assembly)
                {
                    r.SourcePluginGuid = p.Metadata.GUID;
                    r.Name = p.Metadata.Name;
                    r.Version = p.Metadata.Version?.ToString();
                }
            }
            ExternalPanelRegistry.Add(r);
        }
    }
}

namespace UltimateSCM.UI
{
    // SCM's panel: a line for every registered panel, and a button to close it.
    public sealed class ConfigPanel : MonoBehaviour
    {
        private GUIStyle _style;
        private bool _open;

        public static ConfigPanel Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        public void Open()
        {
            _open = true;
            ScmPlugin.Instance.Log("Panel opened: " + ExternalPanelRegistry.Registrations.Count + " registered.");
        }

        private void OnGUI()
        {
            if (!_open) return;
            _style = _style ?? new GUIStyle { fontSize = 16 };
            float y = 100f;
            GUI.Label(new Rect(100f, y, 600f, 24f), "Ultimate SCM: registered panels", _style);
            foreach (SCMRegistration r in ExternalPanelRegistry.Registrations.Values)
            {
                GUI.Label(new Rect(120f, y += 28f, 600f, 24f), r.Name + ": " + r.Command + (r.AdminOnly ? " (admins)" : ""), _style);
            }
            if (GUI.Button(new Rect(100f, y + 40f, 100f, 28f), new GUIContent("Close SCM"), _style)) _open = false;
        }
    }
}
