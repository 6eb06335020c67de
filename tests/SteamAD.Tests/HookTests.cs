/*
 * Drives game events through the example's commands in an in-process Session, then checks the St
 * flags Done reads, the panel's text and the saved character file. The events are taming,
 * breeding, riding, trading, the vegvisir, altars, hits with damage types, another mod's content,
 * the console command and a save made straight after new marks.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static SteamAD.Tests.Drive;

namespace SteamAD.Tests
{
    // The game events the plugin hears through its Harmony patches, driven by the example's commands.
    [Collection("Plugin")]
    public class HookTests
    {
        [Fact]
        public void TamingBreedingAndRidingMarkTheCreatures()
        {
            using (Session s = new Session())
            {
                // Out of the player's sight, so only the game's events can mark them.
                s.Run("wait 8", "spawn Boar", "spawn Lox", "goto 0 -100", "ride", "tame", "tame", "breed", "ride", "wait 3");
                // The Boar ends with Tamed and Bred, the Lox with Tamed and Ridden. Both are Seen
                // through these events although neither was in sight.
                Assert.Equal(St.Seen | St.Tamed | St.Bred, Done("creature:$enemy_boar"));
                Assert.Equal(St.Seen | St.Tamed | St.Ridden, Done("creature:$enemy_lox"));
                s.Run("key F4");
                Open(s, "Creatures");
                s.Run("click Lox");
                // Seen, tamed and ridden make 3 of the Lox's 4 steps.
                Assert.True(s.Shows("Progress 3/4"));
            }
        }

        [Fact]
        public void TradersAreMetByTalkingToThemOrStandingNear()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "trade", "wait 3");
                // Trading meets only the trader who was talked to; the other trader key stays at
                // None.
                Assert.Equal(St.Met, Done("trader:$npc_haldor"));
                Assert.Equal(St.None, Done("trader:$npc_hildir"));
                s.Run("goto 0 -690", "wait 3", "key F4");
                Open(s, "Traders");
                // Standing near the second trader at 0 -690 meets it too, so both traders are
                // discovered and complete.
                Assert.True(s.Shows("2 of 2 discovered, 2 complete"));
            }
        }

        [Fact]
        public void TheVegvisirAndTheAltarMarkTheBoss()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "vegvisir", "wait 3");
                Assert.Equal(St.Seen | St.Vegvisir, Done("creature:$enemy_eikthyr"));
                s.Run("summon", "wait 3");
                // Summoning at the altar adds Altar and Summoned to the Seen and Vegvisir already
                // there.
                Assert.Equal(St.Seen | St.Vegvisir | St.Altar | St.Summoned, Done("creature:$enemy_eikthyr"));
                Assert.Equal(St.None, Done("creature:$enemy_gdking"));
            }
        }

        [Fact]
        public void HitsRevealTheReactionsOfTheDamageTheyCarried()
        {
            using (Session s = new Session())
            {
                // The hits come after the wait, each carrying one damage type. The type is given
                // in mixed case ("pierce"), yet it shows as Pierce on the card.
                s.Run("spawn Greydwarf", "wait 8", "hit Greydwarf Fire", "hit Greydwarf pierce", "hit Greydwarf Blunt");
                s.Run("key F4");
                Open(s, "Creatures");
                s.Run("click Greydwarf");
                Assert.True(s.Shows("Resistances and weaknesses"));
                Assert.True(s.Shows("Fire: Weak"));
                Assert.True(s.Shows("Pierce: Resistant"));
                Assert.True(s.Shows("Blunt: Normal"));
                // Chop was never dealt, so the card has no row for it.
                Assert.False(s.Shows("Chop:"));
            }
        }

        [Fact]
        public void AnotherModsContentCarriesTheModTagAndItsName()
        {
            using (Session s = new Session())
            {
                s.Run("spawn Frostwolf", "wait 8", "pickup Amber", "goto 300 300", "wait 3", "key F4");
                // Four cards come from another mod. The sorted keys must match Catalog's entries
                // flagged Mod.
                Assert.True(s.Shows("4 of them from mods"));
                Assert.Equal(new[] { "creature:$enemy_frostwolf", "item:Amber", "piece:piece_wolftotem", "place:FrostDen" },
                    Catalog.All.Where(e => e.Mod).Select(e => e.Key).OrderBy(k => k));
                // The mod's item and its place are found like the game's own.
                Assert.Equal(St.Obtained, Done("item:Amber") & St.Obtained);
                // Masking with Obtained in the line above tests that flag alone, whatever else
                // Amber carries. The mod's place is found like a game place.
                Assert.Equal(St.Seen, Done("place:FrostDen"));
                Open(s, "Creatures");
                s.Run("click Frost wolf");
                Assert.True(s.Shows("MOD"));
                Assert.True(s.Shows("Added by Wild Lands"));
            }
        }

        [Fact]
        public void TheConsoleCommandOpensThePanelInAWorldOnly()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "console discoveries_config");
                // The console command opens the panel and hides the console.
                Assert.True(Panel.IsOpen);
                Assert.False(global::Console.IsVisible());
                s.Run("key F4", "logout", "console discoveries_config");
                // After logout the same command only prints a message and leaves the panel closed.
                Assert.Contains("console: Enter a world first, then open the panel.", EngineHost.Printed);
            }
        }

        [Fact]
        public void MarksMadeJustBeforeASaveAreInTheSavedCharacter()
        {
            using (Session s = new Session())
            {
                // The rune stone has no label: its text is read as "|text".
                s.Run("spawn Boar", "goto 0 -100", "wait 8", "tame", "read");
                // Restart comes straight after tame and read with no wait, so these marks must
                // already be in the saved character.
                s.Restart();
                string saved = File.ReadAllText(Path.Combine(s.Data, "characters", SmallWorld.PlayerName + ".txt"));
                // A saved line holds a list name and a card key, separated by a tab.
                Assert.Contains("SAD.tamed\tcreature:$enemy_boar", saved);
                Assert.Contains("SAD.texts\t|$lore_meadows_text", saved);
                s.Run("wait 8");
                // After the restart both marks read back from the file.
                Assert.Equal(St.Seen | St.Tamed, Done("creature:$enemy_boar"));
            }
        }
    }
}
