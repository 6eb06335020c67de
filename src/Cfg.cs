/*
 * Binds every option of the mod in the BepInEx config file and offers helpers that read and write
 * them. Notification categories are stored as separated strings. Pages parses each string into a
 * cached set and reparses it only when the stored string changes. PageNotify reads those sets,
 * while SetPageNotify and SetAllNotify write new strings back. SpoilerOf picks a card's spoiler
 * level from its category option, falling back to the global mode. Initialize must run before any
 * helper, since every entry is null until bound and several helpers use them without null checks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SteamAD
{
    // Every option, bound in the BepInEx config file.
    internal static class Cfg
    {
        internal static ConfigEntry<KeyCode> PanelKey;
        internal static ConfigEntry<float> Scale;
        /// <summary>
        /// Global spoiler level, used by every category whose own option is negative.
        /// </summary>
        internal static ConfigEntry<int> Spoilers;
        internal static ConfigEntry<int> SpoilBosses, SpoilCreatures, SpoilWorld, SpoilItems; // -1 = follow Spoilers
        /// <summary>
        /// 0 silences every notification; any positive value leaves the choice to the per-category
        /// lists below.
        /// </summary>
        internal static ConfigEntry<int> Notifications;
        internal static ConfigEntry<bool> ShowMods, Sound, TrackWorld, ScanModNames, GridView;
        /// <summary>
        /// Raw category lists as stored in the file; PageNotify reads them through Pages, which
        /// parses them.
        /// </summary>
        internal static ConfigEntry<string> NotifyFoundPages, NotifyDonePages;
        internal static ConfigEntry<bool> NotifyGoals;
        internal static ConfigEntry<bool> NotifyReady;
        internal static ConfigEntry<float> ChestRange;
        /// <summary>
        /// Every category name, in the order SetPageNotify and SetAllNotify write them back; a name
        /// missing here is dropped whenever a panel checkbox rewrites a list.
        /// </summary>
        internal static readonly string[] NotifyPages = { "biomes", "creatures", "traits", "bosses", "places", "events", "traders",
                                                         "nature", "materials", "food", "equipment", "fish", "trophies", "recipes", "pieces" };
        /// <summary>
        /// Only the first seven categories, so the item-like pages start silent.
        /// </summary>
        private const string NotifyDefault = "biomes,creatures,traits,bosses,places,events,traders";
        /// <summary>
        /// Parsed caches of the two lists, rebuilt by Pages; _foundSrc and _doneSrc hold the exact
        /// string each set was built from.
        /// </summary>
        private static readonly HashSet<string> FoundSet = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> DoneSet = new HashSet<string>(StringComparer.Ordinal);
        private static string _foundSrc, _doneSrc;

        // Feedback sides on the screen: -1 = automatic (right; left when Ultimate QOL is installed, so both
        // mods' messages do not overlap), 0 = right, 1 = left. Height: 0 = high, 1 = middle, 2 = low.
        internal static ConfigEntry<int> NotifySide, NotifyHeight;

        // "n1,n2,..." parsed once per observed string.
        private static HashSet<string> Pages(ConfigEntry<string> entry, HashSet<string> set, ref string src)
        {
            // A missing entry or a null value counts as empty; both sources start null, so the
            // first call always parses, even an empty list.
            string s = entry != null ? entry.Value ?? "" : "";
            if (s == src) return set;
            src = s;
            set.Clear();
            // Commas, semicolons and spaces all separate names, so "Biomes; creatures" gives
            // "biomes" and "creatures". Empty pieces are skipped and names are lowercased, so
            // callers must ask with lowercase page names.
            string[] parts = s.Split(new[] { ',', ';', ' ' });
            for (int i = 0; i < parts.Length; i++) if (parts[i].Length > 0) set.Add(parts[i].Trim().ToLowerInvariant());
            return set;
        }
        // Can this category make a noise at all? Discovery reporting and toast eligibility are the same call.
        internal static bool PageNotify(string page, bool done)
        {
            // The master switch overrides both lists, and an empty page never matches.
            if (Notifications == null || Notifications.Value <= 0 || string.IsNullOrEmpty(page)) return false;
            return done ? Pages(NotifyDonePages, DoneSet, ref _doneSrc).Contains(page) : Pages(NotifyFoundPages, FoundSet, ref _foundSrc).Contains(page);
        }
        // Panel checkbox: edits one category on one trigger, keeping every other setting untouched.
        internal static void SetPageNotify(string page, bool done, bool on)
        {
            ConfigEntry<string> entry = done ? NotifyDonePages : NotifyFoundPages;
            // Works on a copy because Pages returns the shared cache, which must keep matching the
            // string it was parsed from; the string written below is reparsed on the next read.
            HashSet<string> set = new HashSet<string>(done ? Pages(NotifyDonePages, DoneSet, ref _doneSrc) : Pages(NotifyFoundPages, FoundSet, ref _foundSrc), StringComparer.Ordinal);
            if (on) set.Add(page); else set.Remove(page);
            List<string> order = new List<string>();
            // Rebuilt in NotifyPages order, so unknown names are lost. With
            // "creatures,biomes,foo", turning bosses on writes "biomes,creatures,bosses".
            for (int i = 0; i < NotifyPages.Length; i++) if (set.Contains(NotifyPages[i])) order.Add(NotifyPages[i]);
            entry.Value = string.Join(",", order.ToArray());
        }
        internal static void SetAllNotify(bool on)
        {
            // On writes all fifteen names to both lists. Off empties both, which silences every
            // category while the master switch stays on.
            string value = on ? string.Join(",", NotifyPages) : "";
            NotifyFoundPages.Value = value;
            NotifyDonePages.Value = value;
        }

        internal static int SpoilerOf(Entry e)
        {
            ConfigEntry<int> specific;
            // Maps the card's page to one of four category options; any page not listed, such as
            // recipes or food, uses SpoilItems.
            switch (e.Page)
            {
                case "bosses": specific = SpoilBosses; break;
                case "traits": case "creatures": specific = SpoilCreatures; break;
                case "biomes": case "places": case "events": case "nature": case "traders": specific = SpoilWorld; break;
                default: specific = SpoilItems; break;
            }
            // A negative or unbound category option falls back to the global mode. With SpoilWorld
            // at -1 and SpoilerMode at 1, an events card gets 1.
            return specific != null && specific.Value >= 0 ? specific.Value : Spoilers.Value;
        }

        internal static int SpoilerSum()
        {
            // Folds the four category options into one number with different weights; all four at
            // -1 give -102. The global SpoilerMode is not part of this number.
            return SpoilBosses.Value * 7 + SpoilCreatures.Value * 13 + SpoilWorld.Value * 29 + SpoilItems.Value * 53;
        }

        internal static void Initialize(ConfigFile c)
        {
            PanelKey = c.Bind("1 - Panel", "PanelKey", KeyCode.F4,
                new ConfigDescription("Key that opens and closes the panel (console command: discoveries_config)."));
            Scale = c.Bind("1 - Panel", "PanelScale", 1f,
                new ConfigDescription("Size of the panel.", new AcceptableValueRange<float>(0.7f, 1.6f)));
            GridView = c.Bind("1 - Panel", "GridView", true, "Cards in a grid (on) or a compact list (off).");
            ShowMods = c.Bind("1 - Panel", "ShowModContent", true,
                "Also list the content added by other mods (items, creatures, pieces, places...).");
            Sound = c.Bind("1 - Panel", "NotificationSound", true, "Plays a short sound for completed cards and finished collections.");
            TrackWorld = c.Bind("4 - Performance", "TrackWorldExploration", true,
                "Records biomes, places and merchants per world and measures the explored map (page World exploration). Turn off if you want the lightest possible mod.");
            ScanModNames = c.Bind("4 - Performance", "DetectModOfOrigin", true,
                "Finds which mod added each card when the compendium is built (small one-time cost). Off lists all other-mod content as 'Other mods'.");
            Spoilers = c.Bind("2 - Discoveries", "SpoilerMode", 0,
                new ConfigDescription("0 = no spoilers (undiscovered content is shown as ?), 1 = hints (a little information about what is missing), 2 = reveal everything. Looking at a card never counts as discovering it.", new AcceptableValueRange<int>(0, Spoiler.Full)));
            // One description and range shared by the four category options, which default to -1
            // and so follow SpoilerMode until the user changes them.
            var sp = new ConfigDescription("-1 = follow SpoilerMode, 0 = no spoilers, 1 = hints, 2 = reveal everything, only for this kind of content.",
                new AcceptableValueRange<int>(-1, Spoiler.Full));
            SpoilBosses = c.Bind("2 - Discoveries", "SpoilerBosses", -1, sp);
            SpoilCreatures = c.Bind("2 - Discoveries", "SpoilerCreatures", -1, sp);
            SpoilWorld = c.Bind("2 - Discoveries", "SpoilerWorld", -1, sp);
            SpoilItems = c.Bind("2 - Discoveries", "SpoilerItems", -1, sp);
            Notifications = c.Bind("2 - Discoveries", "Notifications", 1,
                new ConfigDescription("0 = no notifications at all, 1 (or 2) = on: what is announced is chosen per category below (also on the Notifications page of the panel).", new AcceptableValueRange<int>(0, 2)));
            // Both lists default to the first seven categories. The description is built from
            // NotifyPages, so it names every accepted category.
            NotifyFoundPages = c.Bind("2 - Discoveries", "NotifyDiscovered", NotifyDefault,
                "Categories whose new discoveries are announced (comma separated): " + string.Join(",", NotifyPages) + ".");
            NotifyDonePages = c.Bind("2 - Discoveries", "NotifyCompleted", NotifyDefault,
                "Categories whose completed cards (every step done) are announced (comma separated), same names as above.");
            NotifyGoals = c.Bind("2 - Discoveries", "NotifyGoals", true, "Cards marked as goals announce every step and their completion, whatever their category.");
            NotifyReady = c.Bind("2 - Discoveries", "NotifyCompendiumReady", true, "Shows the small message in the bottom right corner while the compendium is prepared and when it is ready.");
            // One-time adoption: the Traits page starts from the choice already made for Creatures.
            ConfigEntry<bool> traitsDone = c.Bind("2 - Discoveries", "NotifyTraitsInitialized", false,
                "Internal: set after the first start with the Traits & infusions page, which then copies the choice made for Creatures once.");
            // Must run after both lists are bound, because it reads and rewrites them. The flag is
            // then saved as true, so the Creatures choice is copied only once and later edits to
            // Traits are kept.
            if (!traitsDone.Value)
            {
                // Only ever adds traits; a Traits setting that is already on is never removed
                // here.
                if (Pages(NotifyFoundPages, FoundSet, ref _foundSrc).Contains("creatures")) SetPageNotify("traits", false, true);
                if (Pages(NotifyDonePages, DoneSet, ref _doneSrc).Contains("creatures")) SetPageNotify("traits", true, true);
                traitsDone.Value = true;
            }
            ChestRange = c.Bind("2 - Discoveries", "RecipeChestRange", 20f,
                new ConfigDescription("Recipes of the compendium show how many of each ingredient you have: your bag plus the chests within this many metres (0 = only your bag). Counted only while a recipe is open in the panel.", new AcceptableValueRange<float>(0f, 50f)));
            NotifySide = c.Bind("2 - Discoveries", "NotificationSide", -1,
                new ConfigDescription("Side of the screen for the notifications: -1 = automatic (right; left when Ultimate QOL is installed, so they do not overlap its messages), 0 = right, 1 = left.", new AcceptableValueRange<int>(-1, 1)));
            NotifyHeight = c.Bind("2 - Discoveries", "NotificationHeight", 1,
                new ConfigDescription("Height of the notifications on the screen: 0 = high, 1 = middle (default), 2 = low.", new AcceptableValueRange<int>(0, 2)));
            AllowAchievements = c.Bind("3 - Steam achievements", "AllowAchievements", false,
                "Lets you earn Steam achievements even though the game is modded or the world has modifiers (cheats you used still block them). Ignored when Ultimate QOL is installed: its own option is used instead. Off keeps vanilla behavior.");
            AllowWithCheats = c.Bind("3 - Steam achievements", "AchievementsEvenWithCheats", false,
                "Also lets you earn achievements after using cheats (same as the game command yesiuseddevcommandsbutiwantmyachievementsanyway). Only used while the option above is on. Ignored when Ultimate QOL is installed. Off keeps vanilla behavior.");
        }

        /// <summary>
        /// Declared after Initialize but bound at its end, so these too stay null until it has run.
        /// </summary>
        internal static ConfigEntry<bool> AllowAchievements, AllowWithCheats;
    }
}
