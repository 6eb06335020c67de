/*
 * These end-to-end tests drive a scripted game session, run console-like commands, open panel
 * pages and click rows. They then check on-screen text and the engine's printed log. The first
 * test covers the Steam achievements page, its filters and progress counts, and the link from a
 * creature card. The second checks that achievements unlock only after the allow option, that
 * cheats then block them until the second option, and that turning the first option off blocks
 * them again. Both are in the "Plugin" collection, so xUnit does not run them in parallel with
 * that collection's other tests.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static SteamAD.Tests.Drive;

namespace SteamAD.Tests
{
    // The game's Steam achievements: the Steam page and a card's achievements, and the two options
    // that let a modded game earn them.
    [Collection("Plugin")]
    public class AchievementTests
    {
        private static bool Unlocked(string id)
        {
            // An unlock is detected only by its line in EngineHost.Printed.
            return EngineHost.Printed.Contains("steam achievement unlocked: " + id);
        }

        private static void Steam(Session s)
        {
            Open(s, "Steam Achievements");
            // The page reads the game's two blocks once a second.
            s.Run("wait 1.1");
        }

        private static void Switch(Session s, string row, string from = "Off")
        {
            // from names the label the row's button shows before the click, "Off" by default.
            Open(s, "Settings");
            ClickOnRow(s, row, from);
        }

        [Fact]
        public void SteamPageFollowsTheActionsWithFiltersDetailAndTheCardsLinks()
        {
            using (Session s = new Session())
            {
                // One raspberry is eaten before the page opens, which gives the Forager progress
                // checked below.
                s.Run("wait 8", "spawn Pickable_Raspberry", "pick Pickable_Raspberry", "pickup Raspberry 3", "eat Raspberry", "wait 1", "key F4");
                Steam(s);
                Assert.True(s.Shows("0 of 5 achievements unlocked"));
                Assert.True(s.Shows("Secret achievement"));
                Assert.False(s.Shows("Antlers down"));
                s.Run("click Forager");
                Assert.True(s.Shows("15% done"));
                Assert.Contains("Raspberries (Consumed)", s.Screen());
                Assert.Contains("1/5", s.Screen());
                // A second raspberry, followed by a wait that outlasts the page's refresh, moves
                // the counts to 2/5.
                s.Run("eat Raspberry", "wait 3");
                Assert.Contains("2/5", s.Screen());
                Assert.Contains("1/10", s.Screen());

                // Each filter button is clicked by its current label and then by the option chosen
                // from it.
                s.Run("click State: All", "click In progress");
                Assert.True(s.Shows("Forager") && !s.Shows("Smith"));
                s.Run("click State: In progress", "click All", "click Secret: All", "click Not secret");
                Assert.True(s.Shows("Smith") && !s.Shows("Secret achievement"));

                // The card of the creature counted lists its achievement; a click opens it on the page.
                s.Run("spawn Boar", "kill Boar", "wait 8");
                Open(s, "Creatures");
                Click(s, Find("Boar"));
                Assert.True(s.Shows("Boar hunter \u2013 100%"));
                s.Run("click Boar hunter");
                Assert.True(s.Shows("Steam Achievements") && s.Shows("Kill a boar"));
                Assert.Contains("Boar (Defeated)", s.Screen());
                Assert.Contains("1/1", s.Screen());
            }
        }

        [Fact]
        public void OptionsLetTheModdedGameUnlockAndCheatsStillBlockUntilTheSecondOne()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "spawn Boar", "kill Boar", "key F4");
                Assert.False(Unlocked("BoarHunter"));
                Steam(s);
                // Before any switch is on, the world counts as modded, so killing a boar unlocked
                // nothing.
                Assert.True(s.Shows("cannot be earned in this world: the world has modifiers"));

                // Without Ultimate QOL the switches are the plugin's own.
                Switch(s, "Allow achievements");
                See(s, "These switches belong to this mod", "Setting saved.");
                Steam(s);
                Assert.True(s.Shows("Achievements can be earned in this world."));
                s.Run("spawn Boar", "kill Boar", "wait 3");
                Assert.True(Unlocked("BoarHunter"));
                Assert.True(s.Shows("1 of 5 achievements unlocked"));
                Assert.Contains(EngineHost.Screen, d => d.Text == "1/5" && d.Rect.x < 500f);
                Open(s, "Overview");
                Assert.True(s.Shows("1 of 5 unlocked"));

                // Enabling dev commands marks the world as cheated, so crafting unlocks nothing
                // until the second switch is on.
                s.Run("console devcommands", "craft SwordBronze");
                Assert.False(Unlocked("Smith"));
                Steam(s);
                Assert.True(s.Shows("cheats have been used"));
                Switch(s, "Even after cheats");
                s.Run("craft SwordBronze");
                Assert.True(Unlocked("Smith"));

                // The second option alone lets nothing through: the cheats block again.
                Switch(s, "Allow achievements", "On");
                Steam(s);
                Assert.True(s.Shows("cheats have been used"));
            }
        }
    }
}
