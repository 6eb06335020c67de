using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SteamAD
{
    // === Steam achievement cards ==========================================
    //
    // One AchInfo per game achievement, in the game's order, with one AchStep per
    // requirement. The cards are built once per list of game objects; after that each
    // refresh only recomputes the live values, so it is cheap enough to run after every
    // discovery pass.
    //
    internal static class AchData
    {
        /// <summary>Every card, in the game's order. The panel sorts its own copy.</summary>
        internal static readonly List<AchInfo> All = new List<AchInfo>();

        /// <summary>True once the cards are built from a non-empty game list.</summary>
        internal static bool Ready { get; private set; }

        internal static int UnlockedCount { get; private set; }

        /// <summary>Rises whenever anything a view shows has changed, so views rebuild only then.</summary>
        internal static int Version;

        // Where a step's live value comes from (AchStep.Source): a general statistic, or one of the
        // profile's per-thing counts.
        private const int FromNone = -1, FromGeneral = 0, FromKills = 1, FromCrafted = 2, FromEaten = 3,
                          FromPicked = 4, FromPlaced = 5, FromPickup = 6;

        /// <summary>Card key to the achievements with a step counted on that card.</summary>
        private static readonly Dictionary<string, List<AchInfo>> ByEntry = new Dictionary<string, List<AchInfo>>(StringComparer.Ordinal);

        /// <summary>
        /// The catalog the step keys were resolved against. -1 matches no version, so the first
        /// refresh resolves.
        /// </summary>
        private static int _keysCatalog = -1;

        // ------------------------------------------------------------ refresh ----

        /// <summary>
        /// Builds the cards when the game's list is new and recomputes every value. With
        /// <paramref name="force"/> the card keys and texts are resolved again as well. It never
        /// throws: Core calls it inside its tick and the panel inside OnGUI, and either would stop
        /// early.
        /// </summary>
        internal static void Refresh(bool force = false)
        {
            try
            {
                List<Achievement> game = Achievements.All;
                // The panel calls this every frame while not ready, so the not-ready path is one
                // count check.
                if (game.Count == 0)
                {
                    if (Ready) Clear();
                    return;
                }
                bool changed = false;
                if (!SameSource(game)) { Build(game); changed = true; }
                // A rebuilt catalog holds other cards.
                if (force || _keysCatalog != Catalog.Version) changed |= ResolveKeys();
                changed |= Poll();
                if (changed) Version++;
            }
            catch (Exception e) { Plugin.WarnOnce("achievements", "Could not read the Steam achievements: " + e.Message); }
        }

        private static void Clear()
        {
            All.Clear();
            ByEntry.Clear();
            Ready = false;
            UnlockedCount = 0;
            _keysCatalog = -1;
            Version++;
        }

        private static bool SameSource(List<Achievement> game)
        {
            if (!Ready || game.Count != All.Count) return false;
            for (int i = 0; i < game.Count; i++)
                if (!ReferenceEquals(game[i], All[i].Achievement)) return false;
            return true;
        }

        private static void Build(List<Achievement> game)
        {
            All.Clear();
            for (int i = 0; i < game.Count; i++)
            {
                Achievement ach = game[i];
                AchInfo a = new AchInfo
                {
                    Achievement = ach,
                    Id = !string.IsNullOrEmpty(ach.m_id) ? ach.m_id : ach.m_name ?? "",
                    Secret = ach.m_secret,
                    Icon = ach.m_icon,
                    // Without a locked picture the panel shows the unlocked one, faded.
                    IconLocked = ach.m_iconLocked != null ? ach.m_iconLocked : ach.m_icon
                };
                for (int k = 0; k < ach.m_requirements.Count; k++) a.Steps.Add(NewStep(ach.m_requirements[k]));
                All.Add(a);
            }
            Ready = true;
            // New steps carry no card keys yet.
            _keysCatalog = -1;
        }

        private static AchStep NewStep(Achievement.Requirement r)
        {
            AchStep s = new AchStep { Op = r.m_operator, Need = r.m_value, Source = SourceOf(r.m_type) };
            // PlayerView.General is keyed by the stat type's name.
            if (s.Source == FromGeneral) s.Stat = r.m_stat.ToString();
            else s.Stat = string.IsNullOrEmpty(r.m_prefab) ? null : r.m_prefab;
            // A step with nothing to read cannot be compared; it follows the card's unlock instead.
            s.Comparable = s.Source != FromNone && s.Stat != null;
            return s;
        }

        private static int SourceOf(Achievement.CountType t)
        {
            switch (t)
            {
                case Achievement.CountType.General: return FromGeneral;
                case Achievement.CountType.EnemyKills: return FromKills;
                case Achievement.CountType.ItemCrafts: return FromCrafted;
                case Achievement.CountType.FoodEaten: return FromEaten;
                case Achievement.CountType.Pickables: return FromPicked;
                case Achievement.CountType.PiecesPlaced: return FromPlaced;
                case Achievement.CountType.ItemPickups: return FromPickup;
            }
            return FromNone;
        }

        private static Dictionary<string, float> MapOf(int source)
        {
            switch (source)
            {
                case FromGeneral: return PlayerView.General;
                case FromKills: return PlayerView.Kills;
                case FromCrafted: return PlayerView.Crafted;
                case FromEaten: return PlayerView.Eaten;
                case FromPicked: return PlayerView.Picked;
                case FromPlaced: return PlayerView.Placed;
                case FromPickup: return PlayerView.Pickup;
            }
            return null;
        }

        // ------------------------------------------------------------ card keys ----

        /// <summary>
        /// Points each per-thing step at the card of the thing it counts and indexes the cards for
        /// For(). Returns true when any key changed.
        /// </summary>
        private static bool ResolveKeys()
        {
            bool changed = false;
            ByEntry.Clear();
            for (int i = 0; i < All.Count; i++)
            {
                AchInfo a = All[i];
                for (int k = 0; k < a.Steps.Count; k++)
                {
                    AchStep s = a.Steps[k];
                    string key = Catalog.Ready && s.Stat != null ? KeyOf(s.Source, s.Stat) : null;
                    if (!string.Equals(key, s.EntryKey, StringComparison.Ordinal)) { s.EntryKey = key; changed = true; }
                    if (key == null) continue;
                    List<AchInfo> list;
                    if (!ByEntry.TryGetValue(key, out list)) ByEntry[key] = list = new List<AchInfo>();
                    // Two steps on one card list the achievement once.
                    if (list.Count == 0 || !ReferenceEquals(list[list.Count - 1], a)) list.Add(a);
                }
                // Step labels name the cards, so they are built again.
                a.NameVersion = -1;
            }
            _keysCatalog = Catalog.Version;
            return changed;
        }

        /// <summary>The key of the card a per-thing count belongs to, by prefab and then by token; null for none.</summary>
        private static string KeyOf(int source, string thing)
        {
            Entry e = null;
            switch (source)
            {
                case FromKills:
                    if (!Catalog.CreatureByPrefab.TryGetValue(thing, out e)) Catalog.CreatureByToken.TryGetValue(thing, out e);
                    break;
                case FromCrafted:
                case FromEaten:
                case FromPickup:
                    if (!Catalog.ItemByPrefab.TryGetValue(thing, out e)) Catalog.ItemByToken.TryGetValue(thing, out e);
                    break;
                case FromPicked:
                    if (!Catalog.NatureByPrefab.TryGetValue(thing, out e)) Catalog.NatureByToken.TryGetValue(thing, out e);
                    break;
                case FromPlaced:
                    if (!Catalog.PieceByPrefab.TryGetValue(thing, out e)) Catalog.PieceByToken.TryGetValue(thing, out e);
                    break;
            }
            return e != null ? e.Key : null;
        }

        // ----------------------------------------------------------------- poll ----

        /// <summary>Recomputes every value from the game and the player's statistics; true when anything shown changed.</summary>
        private static bool Poll()
        {
            bool changed = false;
            int unlocked = 0;
            for (int i = 0; i < All.Count; i++)
            {
                AchInfo a = All[i];
                if (a.NameVersion != Translation.Version) changed |= ResolveTexts(a);

                bool isUnlocked = a.Achievement.m_unlocked;
                int done = 0;
                float sum = 0f;
                for (int k = 0; k < a.Steps.Count; k++)
                {
                    AchStep s = a.Steps[k];
                    if (s.Comparable)
                    {
                        s.Have = PlayerView.Value(MapOf(s.Source), s.Stat);
                        s.Done = Meets(s.Have, s.Op, s.Need);
                    }
                    else s.Done = isUnlocked;
                    if (s.Done) done++;
                    sum += StepFraction(s);
                    // The progress text is only rebuilt when what it shows has moved.
                    if (s.ProgressText == null || s.Have != s.ShownHave || s.Done != s.ShownDone)
                    {
                        string text = Progress(s);
                        if (!string.Equals(text, s.ProgressText, StringComparison.Ordinal)) changed = true;
                        s.ProgressText = text;
                        s.ShownHave = s.Have;
                        s.ShownDone = s.Done;
                    }
                }
                // Unlocking is the game's word: requirements met in a blocked world do not unlock.
                // Without any live step, the card is simply all or nothing.
                float fraction = isUnlocked ? 1f : a.Steps.Count > 0 ? sum / a.Steps.Count : 0f;
                if (isUnlocked != a.Unlocked || done != a.StepsDone || fraction != a.Fraction) changed = true;
                a.Unlocked = isUnlocked;
                a.StepsDone = done;
                a.Fraction = fraction;
                if (isUnlocked) unlocked++;
            }
            if (unlocked != UnlockedCount) changed = true;
            UnlockedCount = unlocked;
            return changed;
        }

        private static bool Meets(float have, RequirementOperator op, float need)
        {
            switch (op)
            {
                case RequirementOperator.Greater: return have > need;
                case RequirementOperator.Equal: return Math.Abs(have - need) < 0.0001f;
                case RequirementOperator.LessOrEqual: return have <= need;
                case RequirementOperator.Less: return have < need;
            }
            return have >= need;
        }

        /// <summary>
        /// How far a step is, 0..1. Only counts that rise towards a target have a partial value;
        /// an unmet one stays below 1 so it never rounds to a full bar.
        /// </summary>
        private static float StepFraction(AchStep s)
        {
            if (s.Done) return 1f;
            if (!s.Comparable || s.Need <= 0f) return 0f;
            if (s.Op != RequirementOperator.GreaterOrEqual && s.Op != RequirementOperator.Greater) return 0f;
            return Mathf.Min(0.99f, Mathf.Clamp01(s.Have / s.Need));
        }

        /// <summary>"3/10" for a count towards a target, "3 (&lt;= 5)" for the other comparisons, "" when nothing is read.</summary>
        private static string Progress(AchStep s)
        {
            if (!s.Comparable) return "";
            switch (s.Op)
            {
                case RequirementOperator.Greater: return Num(s.Have) + " (> " + Num(s.Need) + ")";
                case RequirementOperator.Equal: return Num(s.Have) + " (= " + Num(s.Need) + ")";
                case RequirementOperator.LessOrEqual: return Num(s.Have) + " (<= " + Num(s.Need) + ")";
                case RequirementOperator.Less: return Num(s.Have) + " (< " + Num(s.Need) + ")";
            }
            // A met count shows the target, not the overshoot.
            return Num(Math.Min(s.Have, s.Need)) + "/" + Num(s.Need);
        }

        private static string Num(float v)
        {
            // Whole counts read like the statistics page ("1,234"); fractions keep one decimal.
            if (Math.Abs(v - Math.Round(v)) < 0.0001)
                return ((long)Math.Round(v)).ToString("N0", CultureInfo.InvariantCulture);
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------- texts ----

        /// <summary>
        /// Name, description, sort name and step labels in the current language; true when any of
        /// them changed. An unresolved name gets a readable stand-in and is tried again on the
        /// next refresh, since the game's strings may load later than its achievements.
        /// </summary>
        private static bool ResolveTexts(AchInfo a)
        {
            string name;
            bool resolved = GameAccess.TryName(a.Achievement.m_name, out name) && !string.IsNullOrEmpty(name);
            if (!resolved) name = GameAccess.Humanize(a.Id.TrimStart('$'));
            string desc = Names.Token(a.Achievement.m_description, "");
            bool changed = !string.Equals(name, a.Name, StringComparison.Ordinal) || !string.Equals(desc, a.Desc, StringComparison.Ordinal);
            a.Name = name;
            a.Desc = desc;
            // Never null: the panel's sort passes it to string.CompareOrdinal.
            a.SortName = name.ToLowerInvariant();
            for (int k = 0; k < a.Steps.Count; k++)
            {
                AchStep s = a.Steps[k];
                string label = StepLabel(s);
                if (!string.Equals(label, s.Label, StringComparison.Ordinal)) { s.Label = label; changed = true; }
            }
            a.NameVersion = resolved ? Translation.Version : -1;
            return changed;
        }

        private static string StepLabel(AchStep s)
        {
            if (s.Source == FromGeneral) return Panel.StatLabel(s.Stat);
            // The card's step word says what is counted: "Boar (Defeated)".
            string verb = Translation.T(VerbKey(s.Source));
            if (s.Stat == null) return verb;
            return ThingName(s) + " (" + verb + ")";
        }

        private static string VerbKey(int source)
        {
            switch (source)
            {
                case FromKills: return "st_defeated";
                case FromCrafted: return "st_crafted";
                case FromEaten: return "st_consumed";
                case FromPicked: return "st_picked";
                case FromPlaced: return "st_built";
                case FromPickup: return "st_obtained";
            }
            return "";
        }

        private static string ThingName(AchStep s)
        {
            Entry e;
            if (s.EntryKey != null && Catalog.ByKey.TryGetValue(s.EntryKey, out e)) return Names.Of(e);
            string thing = s.Stat;
            switch (s.Source)
            {
                case FromCrafted:
                case FromEaten:
                case FromPickup:
                    return GameAccess.ItemName(thing);
                case FromPlaced:
                    return GameAccess.PieceName(thing);
            }
            // Creatures and pickables may be counted under their token.
            return thing[0] == '$' ? Names.Token(thing, GameAccess.Humanize(thing.TrimStart('$'))) : GameAccess.Humanize(thing);
        }

        // -------------------------------------------------------------- lookups ----

        /// <summary>
        /// The achievements with a step counted on this card, or null. Called every frame for the
        /// selected card, so it only reads the index the refreshes keep.
        /// </summary>
        internal static List<AchInfo> For(Entry e)
        {
            List<AchInfo> list;
            return ByEntry.TryGetValue(e.Key, out list) ? list : null;
        }

        /// <summary>One line for a card's detail: the name and the state or progress, as the achievement list shows them.</summary>
        internal static string ShortText(AchInfo a)
        {
            // A secret stays hidden until unlocked unless spoilers show everything, as on the list.
            bool hidden = Panel.AchHidden(a);
            int v = unchecked((Translation.Version * 31 + Version) * 2 + (hidden ? 1 : 0));
            if (a.ShortText != null && a.ShortTextV == v) return a.ShortText;
            string name = hidden ? Translation.T("ach_secret") : a.Name;
            string state = a.Unlocked ? Translation.T("ach_unlocked")
                         : a.Steps.Count > 1 ? StepsText(a) : Ui.Percent(Mathf.RoundToInt(a.Fraction * 100));
            a.ShortText = name + " \u2013 " + state;
            a.ShortTextV = v;
            return a.ShortText;
        }

        /// <summary>Steps met out of all, for cards with more than one requirement.</summary>
        internal static string StepsText(AchInfo a)
        {
            int v = unchecked(Translation.Version * 4099 + a.StepsDone);
            if (a.StepsText != null && a.StepsTextV == v) return a.StepsText;
            a.StepsText = Translation.T("steps", a.StepsDone, a.Steps.Count);
            a.StepsTextV = v;
            return a.StepsText;
        }
    }
}
