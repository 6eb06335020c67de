/*
 * Drives a live session through the compendium panel and checks the rules its pages apply. Each
 * test starts a fresh Session and issues console-like commands through Run. It then reads the
 * drawn texts and rectangles off EngineHost.Screen to check filters, sort order, spoiler levels
 * and counters. The ingredient test also places chests straight into the world through the Chest
 * helper before the panel opens. Waits such as "wait 8" come before F4 so the catalog is built
 * when the panel is asked for.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static SteamAD.Tests.Drive;

namespace SteamAD.Tests
{
    // The rules the panel's pages rest on: which cards a filter keeps, how they sort, what the spoiler
    // levels show and what the counters count.
    [Collection("Plugin")]
    public class PanelRulesTests
    {
        [Fact]
        public void StateAndSearchFiltersKeepTheRightCards()
        {
            using (Session s = new Session())
            {
                // Crafting one bronze sword and one hammer discovers two equipment cards; the
                // steps below show the sword as incomplete and the hammer as complete.
                s.Run("wait 8", "craft SwordBronze", "craft Hammer", "wait 1", "key F4");
                Open(s, "Equipment");
                Pick(s, "State: All", "Discovered");
                See(s, "2 shown");
                Pick(s, "State: Discovered", "Incomplete");
                See(s, "1 shown", "Bronze sword");
                Pick(s, "State: Incomplete", "Complete");
                See(s, "1 shown", "Hammer");
                Pick(s, "State: Complete", "Undiscovered");
                // Both crafted cards are discovered, so the Undiscovered filter keeps none of
                // them.
                See(s, "Nothing matches these filters.");
                Pick(s, "State: Undiscovered", "All");
                // A hidden card is not found by its name until it is revealed.
                Open(s, "Biomes");
                s.Run("click Search...", "type swa");
                See(s, "0 shown");
                s.Run("key Escape");
                // Opening the first hidden card gives access to its Reveal button, and after
                // revealing it the same "swa" search that found nothing now finds Swamp.
                Click(s, EngineHost.Screen.First(d => d.Text == "???"));
                s.Run("click Reveal", "click Search...", "type swa");
                See(s, "1 shown", "Swamp");
                s.Run("key Escape", "key Escape");
            }
        }

        [Fact]
        public void HiddenCardsSortLastWhateverTheSort()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "goto 100 0", "spawn Greydwarf", "wait 2", "key F4");
                Open(s, "Creatures");
                // Boar sorts before Greydwarf by name, but a hidden Boar stays behind the cards in sight.
                Drawn grey = Find("Greydwarf");
                // Same y means the same grid row, so every hidden card on Greydwarf's row must sit
                // to its right; the identical check after switching to Progress shows the rule
                // holds for both sorts.
                Assert.True(EngineHost.Screen.Where(d => d.Text == "???" && d.Rect.y == grey.Rect.y).All(d => d.Rect.x > grey.Rect.x));
                Pick(s, "Sort by: Name", "Progress");
                Assert.True(EngineHost.Screen.Where(d => d.Text == "???" && d.Rect.y == grey.Rect.y).All(d => d.Rect.x > grey.Rect.x));
                Pick(s, "Sort by: Progress", "Name");
            }
        }

        [Fact]
        public void SpoilerLevelsPerKindOverTheGlobalOne()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "key F4");
                Open(s, "Settings");
                ClickOnRow(s, "Spoilers", "Hints");
                // At "hints" a hidden card shows what kind of thing it is.
                Open(s, "Biomes");
                // Nine biomes with one discovered leave eight hidden cards, each showing the label
                // Biome; only labels left of x 1330 are counted.
                Assert.Equal(8, EngineHost.Screen.Count(d => d.Text == "Biome" && d.Rect.x < 1330f));
                Open(s, "Settings");
                ClickOnRow(s, "Spoilers", "Reveal all");
                // The bosses level overrides the global Reveal all, so biome names all show while
                // bosses stay hidden.
                ClickOnRow(s, "Spoilers: bosses", "No spoilers");
                Open(s, "Biomes");
                // Every name shows, looking discovers nothing, and there is nothing left to reveal.
                See(s, "Swamp", "Deep North", "1 of 9 discovered, 1 complete.");
                Click(s, Find("Swamp"));
                See(s, "Not discovered yet");
                // Under Reveal all the opened card draws neither the Reveal button nor the hint
                // counter.
                Gone(s, "Reveal", "Hint (0/3)");
                Open(s, "Bosses");
                // Both bosses stay as ??? under their own No spoilers level.
                Assert.Equal(2, EngineHost.Screen.Count(d => d.Text == "???"));
                Open(s, "Settings");
                ClickOnRow(s, "Spoilers: bosses", "Use global");
                Open(s, "Bosses");
                // Use global hands bosses back to Reveal all, so both names appear.
                See(s, "Eikthyr", "The Elder");
            }
        }

        [Fact]
        public void IngredientsCountTheBagAndOnlyTheChestsThePlayerMayOpenInRange()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "craft SwordBronze", "build piece_chest_wood", "chest Bronze 1");
                // Beside the player: someone else's private chest, a grave, and this player's own
                // private chest; a public chest lies beyond the range.
                Chest(new Vector3(5f, 0f, 0f), 2, Container.PrivacySetting.Private, 999L, false);
                Chest(new Vector3(-5f, 0f, 0f), 4, Container.PrivacySetting.Public, 0L, true);
                Chest(new Vector3(0f, 0f, 30f), 8, Container.PrivacySetting.Public, 0L, false);
                Chest(new Vector3(0f, 0f, -5f), 16, Container.PrivacySetting.Private, SmallWorld.PlayerID, false);
                s.Run("key F4");
                Open(s, "Recipes");
                Click(s, Find("Bronze sword"));
                // The chests hold 2, 4, 8 and 16 bronze, powers of two, so the total tells exactly
                // which were counted: 17 is the 16 in the player's own chest plus the 1 from the
                // "chest Bronze 1" step, leaving out the other owner's chest, the grave and the
                // distant chest.
                See(s, "  x8   (you have 17)");
                Cfg.ChestRange.Value = 0f;
                s.Run("wait 2");
                // With the range at zero no chest counts and the total falls to 0, so the bag
                // holds no bronze and that 1 also came from a chest.
                See(s, "  x8   (you have 0)");
            }
        }

        /// <summary>
        /// Spawns a wooden chest at the given position, sets the owner id as the piece's creator,
        /// applies the privacy setting, fills it with the given number of bronze and, when asked,
        /// adds a TombStone to make it a grave.
        /// </summary>
        private static void Chest(Vector3 at, int bronze, Container.PrivacySetting privacy, long owner, bool grave)
        {
            GameObject go = SmallWorld.Spawn("piece_chest_wood", at);
            go.GetComponent<Piece>().m_creator = owner;
            Container c = go.GetComponent<Container>();
            c.m_privacy = privacy;
            c.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), bronze, 1);
            if (grave) go.AddComponent<TombStone>();
        }

        [Fact]
        public void CountersFollowTheCardsAndTheModSetting()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "key F4");
                Open(s, "Biomes");
                Open(s, "Creatures");
                // Counters read discovered over total: 1 of 9 biomes and 0 of 4 creatures at the
                // start.
                Assert.NotNull(Find("1/9"));
                Assert.NotNull(Find("0/4"));
                s.Run("key F4", "goto 100 0", "spawn Greydwarf", "wait 2", "key F4");
                Open(s, "Creatures");
                // Going to 100 0 and meeting a Greydwarf raises both counters by one, to 2/9 and
                // 1/4.
                Assert.NotNull(Find("2/9"));
                Assert.NotNull(Find("1/4"));
                See(s, "1 of 4 discovered, 0 complete.");
                Open(s, "Settings");
                ClickOnRow(s, "Show mod content", "On");
                Open(s, "Creatures");
                // With mod content on, the creature total changes from 4 to 3 and the list shows 3
                // cards.
                Assert.NotNull(Find("1/3"));
                See(s, "1 of 3 discovered, 0 complete.", "3 shown");
                Open(s, "Overview");
                // Three discovered matches the 2 biomes and 1 creature found so far.
                See(s, "3 of 41 discovered");
            }
        }
    }
}
