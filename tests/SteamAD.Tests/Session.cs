using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SteamAD.Tests
{
    // One run of the example host: the world, the loader, the plugin and the player, driven by the
    // example's own commands, as a user types them.
    internal sealed class Session : IDisposable
    {
        internal readonly string Data = Path.Combine(Path.GetTempPath(), "sad-" + Guid.NewGuid().ToString("N"));

        internal Session()
        {
            EngineHost.Reset();
            Program.Start(Data);
        }

        internal void Run(params string[] lines)
        {
            foreach (string line in lines) Program.Run(line);
        }

        // The texts of the last repaint.
        internal List<string> Screen()
        {
            return EngineHost.Screen.Where(d => !string.IsNullOrEmpty(d.Text)).Select(d => d.Text).ToList();
        }

        internal bool Shows(string text)
        {
            return Screen().Any(t => t.Contains(text));
        }

        // The game quits and starts again on the same data folder.
        internal void Restart()
        {
            Stop();
            Program.Start(Data);
        }

        public void Dispose()
        {
            Stop();
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
        }

        private void Stop()
        {
            Program.Quit();
            // The game goes on for a moment after the player leaves, so the plugin sees it leave.
            EngineHost.Frames(2);
            SmallWorld.Destroy();
            // A new process would start unpatched.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Chainloader.Reset();
            EngineHost.Reset();
        }
    }
}
