using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static SteamAD.Tests.Drive;

namespace SteamAD.Tests
{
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
                Assert.Contains(EngineHost.Printed, l => l.Contains("still being prepared"));
                Assert.False(s.Shows("Overview"));

                s.Run("wait 8", "key F4");
                Assert.True(s.Shows("Overview"));
                Assert.True(s.Shows("cards in the compendium"));
                s.Run("key F4");
                Assert.False(s.Shows("Overview"));

                s.Run("key F4", "wait 0.5", "key Escape");
                Assert.False(s.Shows("Overview"));

                s.Run("console", "key F4");
                Assert.False(s.Shows("Overview"));
                s.Run("console");
            }
        }
    }
}
