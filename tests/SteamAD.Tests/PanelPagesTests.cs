/*
 * Drives the panel as a player would, through clicks, keys, scrolling and typing in an in-process
 * Session. It checks what the engine host drew, printed or wrote to the config. Each test first
 * builds the game state it needs, then walks the pages using helpers that take the visible labels
 * of pages, dropdowns and rows. Position checks rely on content starting right of x 500 and on y
 * growing downward. CfgText rereads the config on every call, so an assertion sees what the last
 * click saved.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static SteamAD.Tests.Drive;

namespace SteamAD.Tests
{
    // The panel's pages and controls, driven as a player drives them: clicks, keys and typing.
    [Collection("Plugin")]
    public class PanelPagesTests
    {
        // The sidebar's pages, top to bottom.
        private static readonly string[] SidebarPages =
        {
            "Linked Mods", "Overview", "Search", "Steam Achievements", "Biomes", "Creatures", "Bosses", "Places",
            "Events", "Traders", "Nature", "Materials", "Food & Potions", "Equipment", "Fish", "Trophies",
            "Recipes", "Building Pieces", "World", "Statistics", "Skills & Powers", "Library", "Diary",
            "Favorites", "Goals", "In Progress", "Settings", "Notifications"
        };

        private static string CfgText()
        {
            // Read afresh on each call, because a setting is written as soon as it changes.
            return File.ReadAllText(CfgFile);
        }

        [Fact]
        public void SidebarOpensEveryPageAndTheHomeScreenAndFooterWork()
        {
            using (Session s = new Session())
            {
                // A click outside the panel leaves the page for the home screen: the logo at its own size
                // in the middle of the content (x 496 to 1334, y 149 to 758), the tip in the footer.
                s.Run("wait 8", "key F4", "click 50 50");
                // The logo is a 512 by 256 texture. x 659 centres it between 496 and 1334: (496 +
                // 1334) / 2 - 256 = 659.
                Assert.Contains(EngineHost.Screen, d => d.ToString() == "texture (659,327 512x256)");
                See(s, "Tip: click a card");
                foreach (string page in SidebarPages)
                {
                    Open(s, page);
                    // Looks for a heading in the top strip of the content area (x above 500, y
                    // below 200) that starts with the page's first word, for example "Food" for
                    // "Food & Potions". The page name is the failure message.
                    Assert.True(EngineHost.Screen.Any(d => d.Rect.x > 500f && d.Rect.y < 200f && d.Text != null && d.Text.StartsWith(page.Split(' ')[0])), page);
                }
                s.Run("click Community");
                Assert.Contains("open URL https://community.example/invite", EngineHost.Printed);
            }
        }

        [Fact]
        public void CardPageFiltersSortSearchViewAndScroll()
        {
            using (Session s = new Session())
            {
                // Boar is killed in the Meadows and Greydwarf after moving to the Black Forest, so
                // the two have different biomes.
                s.Run("wait 8", "spawn Boar 3", "kill Boar", "goto 100 0", "spawn Greydwarf", "kill Greydwarf", "wait 1", "key F4");
                Open(s, "Creatures");
                See(s, "4 shown");
                Pick(s, "Biome: Any biome", "Black Forest");
                // Only the Greydwarf is in the Black Forest.
                See(s, "1 shown", "Greydwarf");
                Gone(s, "Boar");
                Pick(s, "Biome: Black Forest", "Any biome");
                Pick(s, "Group: All", "Wildlife");
                // Wildlife holds two of the four creatures, the Boar among them.
                See(s, "2 shown", "Boar");
                Gone(s, "Greydwarf");
                Pick(s, "Group: Wildlife", "All");
                Pick(s, "Origin: All", "Mods");
                See(s, "1 shown");
                Gone(s, "Boar");
                Pick(s, "Origin: Mods", "All");
                Pick(s, "Mod: Any mod", "Wild Lands");
                // One creature comes from the named mod.
                See(s, "1 shown");
                // The game's own cards drop the mod filter, whose dropdown they hide.
                Pick(s, "Origin: All", "Valheim");
                // The game's own cards are 3 of the 4.
                See(s, "3 shown");
                Pick(s, "Origin: Valheim", "All");
                // Going back to All shows the mod dropdown again, reset to Any mod.
                See(s, "Mod: Any mod");
                s.Run("click Recent");
                // Recent shows the 2 cards just found. The second click below turns that filter
                // off.
                See(s, "2 shown");
                s.Run("click Recent");
                // By name Boar comes first; by progress Greydwarf (2 of 3 steps) before Boar (2 of 5).
                Assert.True(Find("Boar").Rect.x < Find("Greydwarf").Rect.x);
                Pick(s, "Sort by: Name", "Progress");
                Assert.True(Find("Greydwarf").Rect.x < Find("Boar").Rect.x);
                Pick(s, "Sort by: Progress", "Name");
                // The search box takes what is typed; Escape empties it.
                s.Run("click Search...", "type GREY");
                // The search ignores case: "GREY" finds the Greydwarf.
                See(s, "1 shown", "Greydwarf");
                Gone(s, "Boar");
                s.Run("type zz");
                // The extra letters leave no match, and the page says so.
                See(s, "Nothing matches these filters.");
                s.Run("key Escape");
                // Escape empties the box, and all four cards return.
                See(s, "4 shown");
                // The list view draws rows with what each card still lacks.
                s.Run("click List view");
                // List view rows name the steps a card still lacks. An unfound card reads "Not
                // discovered".
                See(s, "Still missing: Trophy collected, Tamed, Bred");
                See(s, "Not discovered");
                s.Run("click Grid view");
                // Going back to the grid saves GridView as true at once.
                Assert.Contains("GridView = true", CfgText());
                // The stage filter of the item pages names the stages by their biomes once known.
                Open(s, "Trophies");
                Pick(s, "Stage: Any stage", "Black Forest");
                // Once the Black Forest is known, the stage is named by its biome, and two
                // trophies belong to it.
                See(s, "Stage: Black Forest", "2 shown");
                Pick(s, "Stage: Black Forest", "Any stage");
                // A larger panel with a card open leaves the biomes grid too short: the wheel scrolls it.
                Open(s, "Settings");
                // 130% is the larger panel size.
                ClickOnRow(s, "Panel size", "130%");
                Open(s, "Biomes");
                Click(s, Find("Meadows"));
                float top = EngineHost.Screen.First(d => d.Text == "Meadows").Rect.y;
                s.Run("scroll 3");
                // A smaller y after scrolling means the grid moved up under the wheel.
                Assert.True(EngineHost.Screen.First(d => d.Text == "Meadows").Rect.y < top);
            }
        }

        [Fact]
        public void GlobalSearchFindsCardsOfEveryPage()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "spawn Boar", "kill Boar", "pickup TrophyBoar", "wait 1", "key F4");
                Open(s, "Search");
                See(s, "Type a name to search every page at once.");
                s.Run("click Search...", "type boar");
                // "boar" matches both the creature and its trophy.
                See(s, "2 shown");
                Assert.NotNull(Find("Boar"));
                Assert.NotNull(Find("Boar trophy"));
                Pick(s, "Kind: Any kind", "Item");
                See(s, "1 shown");
                Gone(s, "Boar");
                Pick(s, "Kind: Item", "Any kind");
                s.Run("key Escape");
                // With every card revealed the list outgrows the page, and the wheel scrolls it.
                Open(s, "Settings");
                // Reveal all lets every card take part in the search, so typing "e" gives a list
                // long enough to scroll.
                ClickOnRow(s, "Spoilers", "Reveal all");
                Open(s, "Search");
                s.Run("click Search...", "type e");
                s.Run("click 700 300");
                // Takes the topmost text in the results column, between x 540 and 600 and below y
                // 200.
                Drawn first = EngineHost.Screen.Where(d => d.Text != null && d.Rect.x > 540f && d.Rect.x < 600f && d.Rect.y > 200f).OrderBy(d => d.Rect.y).First();
                s.Run("scroll 3");
                // After the scroll that text is either gone or drawn higher. The screen dump is
                // the failure message.
                Assert.True(Find(first.Text) == null || Find(first.Text).Rect.y < first.Rect.y, string.Join(" | ", s.Screen()));
                s.Run("key Escape");
            }
        }

        [Fact]
        public void CardDetailShowsItsFactsAndLinksToRelatedCards()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "spawn Boar", "kill Boar", "pickup TrophyBoar", "pickup Wood", "build forge", "build piece_chest_wood",
                    "chest Bronze 4", "chest Wood 2", "pickup Bronze 5", "craft SwordBronze", "wait 1", "key F4");
                Open(s, "Creatures");
                Click(s, Find("Boar"));
                See(s, "Creature - Wildlife", "Valheim", "Found in: Meadows", "Drops");
                // A drop leads to its trophy card, and the trophy back to who drops it.
                Click(s, Find("Boar trophy", 1000f));
                See(s, "Trophies", "Dropped by");
                Click(s, Find("Boar", 1000f));
                See(s, "Creature - Wildlife");
                // An ingredient leads to the recipes that use it; the recipe counts the bag and the chest
                // beside the forge.
                Open(s, "Materials");
                Click(s, Find("Wood"));
                See(s, "Used in");
                Click(s, Find("Bronze sword", 1000f));
                // The bag holds 5 Bronze and the chest 4, so the recipe needing 8 shows 9. One
                // Wood in the bag plus 2 in the chest shows 3 against the 2 needed.
                See(s, "Recipe - Forge", "  x8   (you have 9)", "  x2   (you have 3)", "Forge level 1 is in range.", "You can craft this now.");
                // Away from the forge and the chest only the bag counts.
                s.Run("goto 0 40", "wait 2");
                // At 0 40 only the bag counts, so 5 is short of 8 and the forge is out of range.
                See(s, "  x8   (you have 5)", "Needs Forge level 1 in range.", "You cannot craft this right now.");
                s.Run("click x");
                // "click x" closes the card, taking its Ingredients section with it.
                Gone(s, "Ingredients");
            }
        }

        [Fact]
        public void FavouritesGoalsAndInProgressPages()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "spawn Boar", "kill Boar", "wait 1", "key F4");
                Open(s, "Biomes");
                Click(s, Find("Meadows"));
                s.Run("click Add to favorites", "click Set as goal");
                See(s, "Remove from favorites", "Remove goal");
                // A goal card shows a "G" mark.
                Assert.NotNull(Find("G"));
                Open(s, "Favorites");
                See(s, "1 shown", "Meadows");
                // Two "1" texts left of x 500 sit in the sidebar, one for Favorites and one for
                // Goals.
                Assert.Equal(2, EngineHost.Screen.Count(d => d.Text == "1" && d.Rect.x < 500f));
                Open(s, "Goals");
                See(s, "1 shown", "Meadows");
                // The star of a row takes the card off the favourites.
                Open(s, "Favorites");
                Click(s, Find("*", 500f));
                // With the star cleared the card leaves Favorites, and the empty page shows its
                // hint.
                See(s, "Nothing here yet. Open a card and mark it as a favorite or a goal.");
                Open(s, "In Progress");
                // The killed Boar is partly complete, so In Progress lists it.
                See(s, "1 shown", "Boar", "Still missing: Trophy collected, Tamed, Bred");
            }
        }

        [Fact]
        public void RevealAndHintsOnAnUndiscoveredCard()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "key F4");
                Open(s, "Biomes");
                // "???" stands in for an unfound card's name, and the first one drawn is the
                // Swamp.
                Click(s, EngineHost.Screen.First(d => d.Text == "???"));
                See(s, "Not discovered yet", "Hint (0/3)");
                s.Run("click Hint (0/3)");
                See(s, "Found in: Swamp");
                s.Run("click Hint (1/3)", "click Hint (2/3)", "click Hint (3/3)");
                // Each hint click shows one more clue, up to 3 of 3. The button stays at 3/3 after
                // that.
                See(s, "Its name starts with S and is 5 characters long.", "Steps to complete: 1", "Hint (3/3)");
                s.Run("click Reveal");
                See(s, "Hide again");
                // After Reveal the name Swamp is drawn twice on screen.
                Assert.Equal(2, EngineHost.Screen.Count(d => d.Text == "Swamp"));
                Open(s, "Settings");
                s.Run("click 900 500", "scroll 10");
                See(s, "Cards revealed by hand: 1.");
                s.Run("click Hide all again");
                // Hide all again resets the count of cards revealed by hand to 0, and Biomes no
                // longer shows the Swamp.
                See(s, "All revealed cards are hidden again.", "Cards revealed by hand: 0.");
                Open(s, "Biomes");
                Gone(s, "Swamp");
            }
        }

        [Fact]
        public void OverviewExportsTheProgressAndTheDiaryLeadsToItsCards()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "spawn Boar", "kill Boar", "pickup Wood", "wait 1", "key F4");
                Open(s, "Overview");
                s.Run("click By origin", "scroll -20");
                // 4 of 45 cards are discovered. The Boar, at 2/5, is listed as almost done.
                See(s, "4 of 45 discovered, 2 complete", "0 of 5 unlocked", "Almost done", "2/5", "Discovered Boar", "Completed Wood");
                s.Run("click Copy progress");
                See(s, "Progress copied to the clipboard.");
                string text = GUIUtility.systemCopyBuffer;
                // 4/45 is 8.9%, shown as 8%. Below, 1/9 is 11.1%, shown as 11%, so the percentages
                // are rounded down.
                Assert.StartsWith("**Steam Achievements & Discoveries** - Ragnar\nCompendium: 4/45 discovered (8%), 2 complete\n", text);
                Assert.Contains("- Biomes: 1/9 (11%)\n- Creatures: 1/4 (25%)\n", text);
                // A category row opens its page; a recent row opens its card.
                Click(s, Find("Materials", 500f));
                // The Materials row opens that page, with Wood its one discovered card.
                See(s, "1 of 4 discovered, 1 complete.");
                Open(s, "Overview");
                Click(s, Find("Discovered Boar"));
                See(s, "Creature - Wildlife");
                Open(s, "Diary");
                See(s, "Discovered Wood", "Completed Wood", "Discovered Boar");
                s.Run("click Completed Wood");
                // A diary row opens its card.
                See(s, "Materials", "Item");
            }
        }

        [Fact]
        public void StatisticsWorldSkillsAndLibraryPages()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "spawn Boar", "kill Boar", "spawn Boar", "kill Boar", "craft Hammer", "sail helm 5", "skill Run 5", "skill swords 23.4",
                    "power Eikthyr", "spawn Eikthyr", "wait 1", "kill Eikthyr", "goto 30 145", "read", "goto -30 145", "read", "explore 2000", "goto 100 0", "wait 11", "key F4");
                Open(s, "Statistics");
                s.Run("click 900 600", "scroll 60");
                // After the click, 60 wheel steps scroll down to the most-defeated and
                // most-crafted lists.
                See(s, "Most defeated", "Most crafted", "Hammer");
                Drawn boar = Find("Boar");
                // The two Boar kills show as "2" on Boar's row, left of x 910.
                Assert.Contains(EngineHost.Screen, d => d.Text == "2" && d.Rect.y == boar.Rect.y && d.Rect.x < 910f);
                s.Run("scroll -30");
                See(s, "Time at the helm", "0 min 5 s");
                Open(s, "World");
                See(s, "How much of Midgard you have explored", "4%", "2 / 9", "Eikthyr  -  Defeated");
                Open(s, "Skills & Powers");
                // Swords at 23.4 is listed above Run at 5. The page shows 23 / 100, dropping the
                // fraction.
                Assert.True(Find("Swords").Rect.y < Find("Run").Rect.y);
                See(s, "23 / 100", "5 / 100", "Uses: 1");
                Open(s, "Library");
                // A known text under its title, and a read one under its first line.
                See(s, "Texts (2)", "Nine worlds hang on the branches of the great tree.");
                s.Run("click The first runestone");
                See(s, "Here the tale of the tenth world begins.", "Found in Meadows on ");
                s.Run("click Show on map");
                // Show on map prints both a map call and a ping at the stone's position, 30 0 150,
                // and closes the panel.
                Assert.Contains("map 30 0 150", EngineHost.Printed);
                Assert.Contains("ping 30 0 150", EngineHost.Printed);
                Assert.False(Panel.IsOpen);
                // The panel opens again where it was; the text folds up on a second click.
                s.Run("key F4", "click The first runestone");
                // Clicking the open text a second time folds it up.
                Gone(s, "Here the tale of the tenth world begins.");
            }
        }

        [Fact]
        public void SettingsAreSavedToTheConfigAndReadBackOnTheNextStart()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "key F4");
                Open(s, "Settings");
                ClickOnRow(s, "Spoilers", "Hints");
                ClickOnRow(s, "Spoilers: bosses", "No spoilers");
                ClickOnRow(s, "Track world exploration", "On");
                ClickOnRow(s, "Show mod content", "On");
                s.Run("scroll 20");
                ClickOnRow(s, "Detect mod of origin", "On");
                ClickOnRow(s, "Grid view", "On");
                ClickOnRow(s, "Panel size", "115%");
                // 0.9 times the chosen 1.15 is the scale the UI uses.
                Assert.Equal(0.9f * 1.15f, Ui.Scale, 3);
                s.Run("click Key: F4");
                See(s, "Press a key");
                // Escape cancels the wait for a key and keeps F4.
                s.Run("key Escape");
                See(s, "Key: F4");
                s.Run("click Key: F4", "key F8");
                // F8 becomes the panel key and is saved.
                See(s, "Panel key set to F8.", "Key: F8");
                // Without world tracking the World page says why its figures stand still.
                Open(s, "World");
                See(s, "Records the biomes, places and traders of each world");
                string cfg = CfgText();
                // ClickOnRow clicked the On each row showed, switching it off, so these four are
                // saved as false. Hints is saved as SpoilerMode 1, and No spoilers as
                // SpoilerBosses 0.
                foreach (string line in new[] { "SpoilerMode = 1", "SpoilerBosses = 0", "TrackWorldExploration = false", "ShowModContent = false", "DetectModOfOrigin = false", "GridView = false", "PanelScale = 1.15", "PanelKey = F8" })
                {
                    Assert.Contains(line, cfg);
                }

                s.Restart();
                s.Run("wait 8", "key F4");
                // After the restart F4 no longer opens the panel; F8 does.
                Assert.False(s.Shows("Overview"));
                s.Run("key F8");
                Open(s, "Settings");
                Assert.Equal(1, Cfg.Spoilers.Value);
                Assert.Equal(0, Cfg.SpoilBosses.Value);
                Assert.Equal(1.15f, Cfg.Scale.Value);
                Assert.False(Cfg.TrackWorld.Value || Cfg.ShowMods.Value || Cfg.ScanModNames.Value || Cfg.GridView.Value);
                See(s, "Off");
            }
        }

        [Fact]
        public void ToastsChimeOnceABurstSmallForADiscoveryBigForACompletionAndNotWithTheSoundOff()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "spawn Boar", "spawn Greydwarf", "wait 3");
                // The Boar and the Greydwarf are found in the same burst, yet there is only one
                // chime, the short one for a discovery.
                Assert.Equal(new[] { "sound SAD.chime 7717 samples at (0, 0, 0) volume 0.5" }, Sounds());
                s.Run("kill Greydwarf", "pickup TrophyGreydwarf", "wait 3");
                See(s, "Completed!");
                // The completion chime is the longer sound: 14553 samples against 7717.
                Assert.Equal("sound SAD.chime 14553 samples at (0, 0, 0) volume 0.5", Sounds().Last());
                s.Run("key F4");
                Open(s, "Notifications");
                ClickOnRow(s, "Sound", "On");
                s.Run("key F4", "goto 100 0", "wait 3");
                See(s, "Black Forest");
                // With sound switched off, the Black Forest discovery adds no third chime.
                Assert.Equal(2, Sounds().Length);
            }
        }

        private static string[] Sounds()
        {
            // Every sound the engine played is printed on a line starting with "sound ".
            return EngineHost.Printed.Where(l => l.StartsWith("sound ")).ToArray();
        }

        [Fact]
        public void NotificationSwitchesAreSavedToTheConfig()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "key F4");
                Open(s, "Notifications");
                ClickOnRow(s, "Sound", "On");
                ClickOnRow(s, "Goal updates", "On");
                ClickOnRow(s, "Compendium ready", "On");
                ClickOnRow(s, "Position", "Left");
                ClickOnRow(s, "Height", "Low");
                // Left is saved as side 1 and Low as height 2.
                Assert.Contains("NotificationSide = 1", CfgText());
                Assert.Contains("NotificationHeight = 2", CfgText());
                // The next discovery is announced on the left.
                s.Run("key F4", "goto 100 0", "wait 1");
                // The latest Black Forest toast is drawn left of x 300.
                Assert.True(EngineHost.Screen.Last(d => d.Text == "Black Forest").Rect.x < 300f);
                s.Run("key F4");
                // The reset button beside its row title puts both back.
                Click(s, Find("Reset position", 1000f));
                // The reset button writes side -1 and height 1.
                Assert.Contains("NotificationSide = -1", CfgText());
                Assert.Contains("NotificationHeight = 1", CfgText());
                ClickOnRow(s, "Position", "Right");
                ClickOnRow(s, "Biomes", "Discovered");
                ClickOnRow(s, "Creatures", "Completed");
                string cfg = CfgText();
                // Turning Biomes off for discoveries and Creatures off for completions drops each
                // from one list only.
                Assert.Contains("NotifyDiscovered = creatures,traits,bosses,places,events,traders", cfg);
                Assert.Contains("NotifyCompleted = biomes,traits,bosses,places,events,traders", cfg);
                Assert.Contains("NotificationSound = false", cfg);
                Assert.Contains("NotifyGoals = false", cfg);
                Assert.Contains("NotifyCompendiumReady = false", cfg);
                Click(s, Find("All off"));
                // All off leaves the list empty. Carriage returns are stripped so the check holds
                // with either line ending.
                Assert.Contains("NotifyCompleted = \n", CfgText().Replace("\r", ""));
                Click(s, Find("All on"));
                // All on lists every page, item pages included.
                Assert.Contains("NotifyDiscovered = biomes,creatures,traits,bosses,places,events,traders,nature,materials,food,equipment,fish,trophies,recipes,pieces", CfgText());
                // The master switch silences every category.
                ClickOnRow(s, "Notifications", "On");
                // The master switch is saved as 0.
                Assert.Contains("Notifications = 0", CfgText());
                s.Run("key F4", "goto 200 0", "wait 1");
                // After that the Swamp at 200 0 raises no toast.
                Assert.DoesNotContain(EngineHost.Screen, d => d.Text == "Swamp");
            }
        }
    }
}
