/*
 * Checks how the plugin marks cards as the player acts, running commands in an in-process Session
 * and reading the marks back. Done returns the St flags recorded for a card key. Keys take the
 * form kind:name, such as creature:$enemy_boar or item:Wood, and the flags combine with |. Toasts,
 * panel pages and the saved character file are checked alongside the flags, including across
 * logout, login and Restart.
 */
using System.IO;
using Xunit;
using static SteamAD.Tests.Drive;

namespace SteamAD.Tests
{
    // The marks the plugin reads off the game's own records, driven by the player's actions.
    [Collection("Plugin")]
    public class DiscoveryTests
    {
        [Fact]
        public void WalkingAboutFindsBiomesPlacesAltarsAndEvents()
        {
            using (Session s = new Session())
            {
                // The game gives the world's number once it is ready; the places found are kept under it.
                ZNet.instance.m_worldUID = 0;
                // For the first second the world's UID is still 0. Only after that is SmallWorld's
                // UID set, so the places found later are kept under it.
                s.Run("wait 1");
                ZNet.instance.m_worldUID = SmallWorld.WorldUID;
                // Going to 100 0 reaches the Black Forest of the small test world.
                s.Run("wait 7", "goto 100 0", "wait 3");
                See(s, "Discovered!", "Black Forest");
                // Ruin1 is found under the label it shows.
                s.Run("goto -20 -280", "wait 3");
                See(s, "Discovered!", "Old ruin");
                s.Run("event army_eikthyr", "wait 3");
                Assert.True(s.Shows("Eikthyr rallies the creatures of the forest"));
                s.Run("goto 0 275", "wait 3");
                See(s, "Discovered!", "Eikthyrnir");
                // Reaching the altar gives Eikthyr both Seen and Altar. The other boss key stays
                // at None, so the altar marks only its own boss.
                Assert.Equal(St.Seen | St.Altar, Done("creature:$enemy_eikthyr"));
                Assert.Equal(St.None, Done("creature:$enemy_gdking"));
                s.Run("wait 6", "key F4");
                Open(s, "Places");
                // Two of the four places have been found, the ruin and the altar, and both already
                // count as complete.
                Assert.True(s.Shows("2 of 4 discovered, 2 complete."));
                Assert.True(s.Shows("Old ruin"));
                // After logout and login the World page still shows the two places, read back from
                // what was kept under the world's UID.
                s.Run("key F4", "logout", "login", "wait 8", "key F4");
                Open(s, "World");
                See(s, "Places found", "2 / 4");
            }
        }

        [Fact]
        public void CreaturesBeyondEightMetresAreSeenOnlyAheadOfThePlayer()
        {
            using (Session s = new Session())
            {
                // The Boar stands 20 m ahead, the Greydwarf 20 m behind, then 6 m behind.
                s.Run("wait 8", "spawn Boar", "goto 0 -15", "wait 3", "spawn Greydwarf", "goto 0 10", "wait 3");
                // The Boar is 20 m away but ahead, so it is seen. The Greydwarf, 20 m behind and
                // beyond 8 m, is not.
                Assert.Equal(St.Seen, Done("creature:$enemy_boar"));
                Assert.Equal(St.None, Done("creature:$enemy_greydwarf"));
                s.Run("goto 0 -4", "wait 3");
                // At 6 m the Greydwarf is within 8 m, so it is seen even though it is behind the
                // player.
                Assert.Equal(St.Seen, Done("creature:$enemy_greydwarf"));
            }
        }

        [Fact]
        public void CreaturesAreSeenWithTheirStarsDefeatedAndTheirTrophiesKept()
        {
            using (Session s = new Session())
            {
                // The Boar spawns with the argument 3, and the detail page later reports 2 as the
                // most stars seen.
                s.Run("wait 8", "spawn Boar 3", "wait 3");
                See(s, "Discovered!", "Boar");
                // Killed before it was ever in sight: the kill alone discovers it.
                s.Run("spawn Greydwarf", "kill Greydwarf", "kill Boar", "pickup TrophyBoar", "wait 3");
                See(s, "Discovered!", "Greydwarf");
                // The Greydwarf gets Seen together with Defeated from the kill alone.
                Assert.Equal(St.Seen | St.Defeated, Done("creature:$enemy_greydwarf"));
                Assert.Equal(St.Obtained, Done("item:TrophyBoar"));
                s.Run("wait 6", "key F4");
                Open(s, "Creatures");
                s.Run("click Boar");
                // 3 of 5 steps: seen, defeated and trophy. Tamed and bred remain, as the list view
                // elsewhere shows for a Boar at 2/5.
                Assert.True(s.Shows("Progress 3/5"));
                Assert.True(s.Shows("Most stars seen: 2"));
                Assert.True(s.Shows("Defeated: 1"));
            }
        }

        [Fact]
        public void ItemsToastOnlyForThePagesWhoseNotificationsAreOn()
        {
            using (Session s = new Session())
            {
                // Items are not among the default notification pages, so the Raspberry is marked
                // Obtained without a toast.
                s.Run("wait 8", "pickup Raspberry", "wait 3");
                Assert.Equal(St.Obtained, Done("item:Raspberry"));
                Assert.False(s.Shows("Discovered!"));
                string file = CfgFile;
                // Replaces the default list of notified pages with every page Cfg.NotifyPages
                // names, so item pages toast once the plugin starts again.
                File.WriteAllText(file, File.ReadAllText(file).Replace("= biomes,creatures,traits,bosses,places,events,traders", "= " + string.Join(",", Cfg.NotifyPages)));
                // What happened before the first pass counts without a toast.
                s.Restart();
                // The Wood picked up before the first pass is marked silently.
                s.Run("pickup Wood", "wait 8", "wait 3");
                Assert.Equal(St.Obtained, Done("item:Wood"));
                Assert.False(s.Shows("Discovered!"));
                // Eating the raspberry completes its card. Crafting the sword discovers it with
                // both Obtained and Crafted.
                s.Run("eat Raspberry", "craft SwordBronze", "wait 3");
                See(s, "Completed!", "Raspberries");
                See(s, "Discovered!", "Bronze sword");
                Assert.Equal(St.Obtained | St.Crafted, Done("item:SwordBronze"));
                // Three upgrades add Maxed, which completes the sword and raises the Completed
                // toast.
                s.Run("wait 6", "upgrade SwordBronze", "upgrade SwordBronze", "upgrade SwordBronze", "wait 3");
                Assert.Equal(St.Obtained | St.Crafted | St.Maxed, Done("item:SwordBronze"));
                See(s, "Completed!", "Bronze sword");
            }
        }

        [Fact]
        public void MarksTheJournalAndFirstDatesOutliveLeavingAndANewRun()
        {
            using (Session s = new Session())
            {
                // The Wood is known before the first pass: marked, but neither journalled nor dated.
                s.Run("pickup Wood", "wait 8", "goto 100 0", "spawn Boar", "kill Boar", "power Eikthyr", "wait 3", "sail helm 2");
                // "sail helm 2" adds 2 seconds at the helm, which reappears on Statistics after
                // the restart as "0 min 2 s".
                See(s, "Discovered!", "Eikthyr");
                // Leaving the world takes the toasts along; nothing from before toasts again.
                s.Run("logout");
                Assert.False(s.Shows("Discovered!"));
                // Eleven seconds after login leave time for any repeated toast to show; none does.
                s.Run("login", "wait 11");
                Assert.False(s.Shows("Discovered!"));
                // The world loaded again: its trader, first met now, starts afresh and is met.
                s.Run("goto 100 -295", "wait 3");
                // The trader near 100 -295 is met for the first time after the world loaded again,
                // so it toasts.
                See(s, "Discovered!", "Haldor");
                // A new run reads every mark back from the saved character. The 11-second wait
                // shows that none of them toasts again.
                s.Restart();
                s.Run("wait 11");
                Assert.False(s.Shows("Discovered!"));
                Assert.Equal(St.Seen, Done("biome:BlackForest"));
                Assert.Equal(St.Seen | St.Defeated, Done("creature:$enemy_boar"));
                Assert.Equal(St.Seen | St.Altar | St.PowerUsed, Done("creature:$enemy_eikthyr"));
                s.Run("key F4");
                Open(s, "Statistics");
                Assert.True(s.Shows("0 min 2 s"));
                Open(s, "Diary");
                Assert.True(s.Shows("Discovered Boar"));
                Assert.True(s.Shows("Completed Black Forest"));
                // Wood was known before the first pass, so it has no diary entry even though it is
                // marked.
                Assert.False(s.Shows("Wood"));
                Open(s, "Materials");
                s.Run("click Wood");
                // The Wood card explains the missing date with this line.
                Assert.True(s.Shows("Discovered before this mod was installed."));
                Open(s, "Creatures");
                s.Run("click Boar");
                Assert.True(s.Shows("First discovered on"));
            }
        }

        [Fact]
        public void CardsNewSinceTheLastVisitAreMarkedNew()
        {
            using (Session s = new Session())
            {
                // The first visit records every card and marks none.
                s.Run("wait 8", "key F4");
                Open(s, "Materials");
                Assert.False(s.Shows("New ("));
                // The last visit did not know Wood yet, as when a game update or a mod brings it.
                s.Run("key F4", "logout");
                // The character file holds the short hash of each card known at the last visit.
                string file = Path.Combine(s.Data, "characters", SmallWorld.PlayerName + ".txt");
                // Replacing Wood's hash with "0" makes the file look as if the last visit never
                // knew Wood.
                File.WriteAllText(file, File.ReadAllText(file).Replace(Store.ShortHash("item:Wood"), "0"));
                // Restart makes the plugin read the edited file.
                s.Restart();
                s.Run("wait 8", "key F4");
                Open(s, "Overview");
                s.Run("click By category", "scroll 10");
                // Exactly one card, Wood, counts as new since last time.
                See(s, "Cards new to the compendium since last time: 1");
                Open(s, "Materials");
                // The New (1) button toggles. The first click shows only Wood, and the second
                // brings back all four materials.
                s.Run("click New (1)");
                Assert.True(s.Shows("1 shown"));
                s.Run("click New (1)");
                See(s, "4 shown");
            }
        }

        [Fact]
        public void GoalCardsToastEachStepTheyGain()
        {
            using (Session s = new Session())
            {
                // The Boar spends the wait in view so it is discovered before it is chosen as a
                // goal.
                s.Run("wait 8", "spawn Boar", "wait 8", "key F4");
                Open(s, "Creatures");
                s.Run("click Boar", "click Set as goal", "key F4", "kill Boar", "wait 3");
                // Defeating it raises the goal from 1/5 to 2/5, and that step is toasted with the
                // card's name and the step.
                See(s, "Goal progress 2/5", "Boar - Defeated");
            }
        }

        [Fact]
        public void PiecesAreUnlockedOnceACarriedToolBuildsThemAndTheirMaterialsAreKnown()
        {
            using (Session s = new Session())
            {
                // The crafted hammer is the carried tool, and the 20 Wood make the wood pieces'
                // materials known.
                s.Run("wait 8", "craft Hammer", "pickup Wood 20", "wait 3", "key F4");
                Open(s, "Building Pieces");
                See(s, "2 of 4 discovered, 0 complete.");
                s.Run("click Workbench");
                // The workbench has two steps, Unlocked and Built. Only Unlocked is done so far.
                See(s, "Progress 1/2", "Unlocked");
                Assert.Equal(St.Unlocked, Done("piece:piece_chest_wood"));
                // The forge stays at None until its other material, Bronze, is picked up.
                Assert.Equal(St.None, Done("piece:forge"));
                s.Run("key F4", "pickup Bronze", "wait 3");
                Assert.Equal(St.Unlocked, Done("piece:forge"));
            }
        }

        [Fact]
        public void RecipesPiecesAndNatureMarkTheirSteps()
        {
            using (Session s = new Session())
            {
                s.Run("wait 8", "pickup Wood 10", "pickup Bronze", "craft Hammer", "build piece_workbench", "spawn Pickable_Branch", "pick Pickable_Branch", "wait 3");
                // The hammer recipe is learned, has its ingredients and has been crafted. The
                // sword recipe has everything except Crafted.
                Assert.Equal(St.Learned | St.Ingredients | St.Crafted, Done("recipe:Recipe_Hammer"));
                Assert.Equal(St.Learned | St.Ingredients, Done("recipe:Recipe_SwordBronze"));
                Assert.Equal(St.Unlocked | St.Built, Done("piece:piece_workbench"));
                s.Run("key F4");
                Open(s, "Nature");
                s.Run("click Branch");
                // Picking the spawned branch counts once on the Nature card.
                Assert.True(s.Shows("Picked: 1"));
            }
        }
    }
}
