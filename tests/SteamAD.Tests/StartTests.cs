/*
 * Checks start-up behaviour: the config file is written with its defaults, and an edited key
 * survives a restart. It also checks that the panel key opens the panel only once the catalog is
 * built, closes it again, and is ignored while the console is open.
 */
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using static SteamAD.Tests.Drive;

namespace SteamAD.Tests
{
    /// <summary>
    /// xUnit runs classes in the same collection one at a time, so these tests never overlap with
    /// the others that share the plugin.
    /// </summary>
    [Collection("Plugin")]
    public class StartTests
    {
        [Fact]
        public void ConfigIsWrittenWithDefaultsAndReadBack()
        {
            using (Session s = new Session())
            {
                string file = CfgFile;
                string text = File.ReadAllText(file);
                Assert.Contains("[1 - Panel]", text);
                Assert.Contains("PanelKey = F4", text);
                Assert.Contains("RecipeChestRange = 20", text);
                File.WriteAllText(file, text.Replace("PanelKey = F4", "PanelKey = F6"));

                // Restart reloads the edited file, so the panel key becomes F6.
                s.Restart();
                Assert.Equal(KeyCode.F6, Cfg.PanelKey.Value);
                s.Run("wait 8", "key F6");
                Assert.True(s.Shows("Overview"));
                s.Run("key F6");
            }
        }

        [Fact]
        public void PanelKeyOpensAndClosesThePanel()
        {
            using (Session s = new Session())
            {
                s.Run("key F4");
                // Pressed before the catalog is built, the key only prints a notice and the panel
                // stays shut.
                Assert.Contains(EngineHost.Printed, l => l.Contains("still being prepared"));
                Assert.False(s.Shows("Overview"));

                // Frames that take their time still leave the build 3 ms each: a few frames, not one a card.
                while (!Catalog.Building) EngineHost.Frames(1);
                int frames = 0;
                // Frames are counted only from the moment the build begins, and 1 to 20 of them
                // must pass before it is ready.
                for (; !Catalog.Ready; frames++)
                {
                    Thread.Sleep(5);
                    EngineHost.Frames(1);
                }
                Assert.InRange(frames, 1, 20);
                s.Run("key F4");
                Assert.True(s.Shows("Overview"));
                Assert.True(s.Shows("cards in the compendium"));
                s.Run("key F4");
                Assert.False(s.Shows("Overview"));

                // Escape closes an open panel as well.
                s.Run("key F4", "wait 0.5", "key Escape");
                Assert.False(s.Shows("Overview"));

                // While the console is open the key does nothing; the second "console" closes it
                // again.
                s.Run("console", "key F4");
                Assert.False(s.Shows("Overview"));
                s.Run("console");
            }
        }
    }
}
