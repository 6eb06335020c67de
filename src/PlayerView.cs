/*
 * Builds a snapshot of what the player has unlocked and counted, renewed on each Refresh. Refresh
 * reads the player's private trophy, material, recipe and biome sets by reflection, then rebuilds
 * the stat dictionaries from every profile stats entry, keeping the highest value seen per name.
 * Biome names are reduced to lowercase letters and digits so that enum names and stored strings
 * can be compared. Value and Of read the dictionaries with missing keys treated as zero.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SteamAD
{
    internal static class PlayerView
    {
        internal static Player LastPlayer;
        /// <summary>
        /// Raised on each Refresh, so readers can tell the snapshot changed.
        /// </summary>
        internal static int Version;

        /// <summary>
        /// Replaced by the set read from the player on Refresh; the previous one stays if the read
        /// fails.
        /// </summary>
        internal static HashSet<string> Trophies = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Normalized biome names; cleared only when RefreshBiomes rebuilds.
        /// </summary>
        internal static readonly HashSet<string> Biomes = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Each stat dictionary is cleared and refilled from the profile on every Refresh.
        /// </summary>
        internal static readonly Dictionary<string, float> Kills = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, float> Crafted = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, float> Eaten = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, float> Picked = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, float> Placed = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, float> Pickup = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, float> KnownWorlds = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, float> KnownKeys = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, float> Commands = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, float> General = new Dictionary<string, float>(StringComparer.Ordinal);
        internal static HashSet<string> Materials = new HashSet<string>(StringComparer.Ordinal);
        internal static HashSet<string> Recipes = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A null FieldInfo here makes ReadSet return null, so the matching set keeps its last
        /// value.
        /// </summary>
        private static readonly FieldInfo TrophyField = AccessTools.Field(typeof(Player), "m_trophies");
        private static readonly FieldInfo MaterialField = AccessTools.Field(typeof(Player), "m_knownMaterial");
        private static readonly FieldInfo RecipeField = AccessTools.Field(typeof(Player), "m_knownRecipes");
        private static readonly FieldInfo BiomeField = AccessTools.Field(typeof(Player), "m_knownBiome");

        /// <summary>
        /// Norm results for arbitrary strings, cleared entirely once past 4096 entries.
        /// </summary>
        private static readonly Dictionary<string, string> NormCache = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<int, string> BiomeNorms = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> StatNames = new Dictionary<int, string>();
        /// <summary>
        /// The last biome field object and its count, used to skip rebuilding when neither changed;
        /// -1 stands for a field that is not a string set.
        /// </summary>
        private static object _biomeSrc;
        private static int _biomeSrcCount = -1;

        // One pass picks everything up at once.
        internal static void Refresh(Player p)
        {
            Version++;
            LastPlayer = p;
            // ?? keeps the earlier set when the field is missing, unreadable or not a
            // HashSet<string>.
            Trophies = ReadSet(TrophyField, p) ?? Trophies;
            Materials = ReadSet(MaterialField, p) ?? Materials;
            Recipes = ReadSet(RecipeField, p) ?? Recipes;
            RefreshBiomes(p);
            RefreshStats();
        }

        // These fields are private, so they are read by their names instead.
        private static HashSet<string> ReadSet(FieldInfo field, Player p)
        {
            try { return field != null ? field.GetValue(p) as HashSet<string> : null; }
            catch { return null; }
        }

        /// <summary>
        /// Keeps ASCII letters, lowered, and digits, and drops everything else, e.g. "Black_Forest
        /// 2" gives "blackforest2"; null or empty gives "".
        /// </summary>
        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            char[] c = new char[s.Length];
            int n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Adding 32 turns an ASCII capital into its lowercase letter.
                if (ch >= 'A' && ch <= 'Z') c[n++] = (char)(ch + 32);
                else if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) c[n++] = ch;
            }
            return new string(c, 0, n);
        }

        private static string NormCached(string s)
        {
            string n;
            if (NormCache.TryGetValue(s, out n)) return n;
            // Past 4096 entries the whole cache is dropped rather than trimmed.
            if (NormCache.Count > 4096) NormCache.Clear();
            n = Norm(s);
            NormCache[s] = n;
            return n;
        }

        private static string BiomeNorm(Heightmap.Biome b)
        {
            string n;
            // Enum names are normalized once per numeric value.
            if (!BiomeNorms.TryGetValue((int)b, out n)) { n = Norm(b.ToString()); BiomeNorms[(int)b] = n; }
            return n;
        }

        private static void AddBiome(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            int id;
            // A numeric string is cast to the biome enum and named, so "8" and that enum value's
            // name normalize alike; other strings are normalized directly.
            string n = int.TryParse(s, out id) ? BiomeNorm((Heightmap.Biome)id) : NormCached(s);
            if (n.Length > 0) Biomes.Add(n);
        }

        // The field may hold strings or other values, so it is read either way.
        // The list is only rebuilt when the field holds another object or a
        // different number of entries; the current biome is always added.
        private static void RefreshBiomes(Player p)
        {
            try
            {
                object box = BiomeField != null ? BiomeField.GetValue(p) : null;
                HashSet<string> strSet = box as HashSet<string>;
                int boxCount = strSet != null ? strSet.Count : -1;
                // A field that isn't a string set always rebuilds, since strSet is null; a string
                // set rebuilds only when the object or its count changes.
                if (strSet == null || !ReferenceEquals(box, _biomeSrc) || boxCount != _biomeSrcCount)
                {
                    _biomeSrc = box;
                    _biomeSrcCount = boxCount;
                    Biomes.Clear();
                    if (strSet != null)
                    {
                        foreach (string s in strSet) AddBiome(s);
                    }
                    else
                    {
                        System.Collections.IEnumerable en = box as System.Collections.IEnumerable;
                        // Each element is turned into text, so enum values arrive as names and go
                        // through AddBiome.
                        if (en != null) foreach (object o in en) if (o != null) AddBiome(o.ToString());
                    }
                }
                // Runs even without a rebuild, so the current biome is present after any Refresh
                // that doesn't throw.
                Biomes.Add(BiomeNorm(p.GetCurrentBiome()));
            }
            catch { }
        }

        // A stored name may carry more after the biome's own name, so a name
        // that starts with it counts too.
        internal static bool KnowsBiome(Heightmap.Biome biome)
        {
            string n = BiomeNorm(biome);
            // A biome whose name normalizes to empty is never known.
            if (n.Length == 0) return false;
            if (Biomes.Contains(n)) return true;
            // Example: for "swamp", a stored "swamp2" matches here though it failed the exact
            // test.
            foreach (string s in Biomes) if (s.StartsWith(n, StringComparison.Ordinal)) return true;
            return false;
        }

        private static void RefreshStats()
        {
            // Cleared first, so values from an earlier refresh never linger even if reading fails
            // below.
            Kills.Clear(); Crafted.Clear(); Eaten.Clear(); Picked.Clear();
            Placed.Clear(); Pickup.Clear(); KnownWorlds.Clear(); KnownKeys.Clear();
            Commands.Clear(); General.Clear();
            try
            {
                PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                PlayerProfile.PlayerStats[] all = prof != null ? prof.m_playerStats : null;
                // Without a game or profile, all dictionaries stay empty.
                if (all == null) return;
                for (int t = 0; t < all.Length; t++)
                {
                    PlayerProfile.PlayerStats ps = all[t];
                    if (ps == null) continue;
                    Merge(Crafted, ps.m_itemCraftStats);
                    Merge(Eaten, ps.m_foodEatenStats);
                    Merge(Picked, ps.m_pickableStats);
                    Merge(Placed, ps.m_piecesPlacedStats);
                    Merge(Pickup, ps.m_itemPickupStats);
                    Merge(KnownWorlds, ps.m_knownWorlds);
                    Merge(KnownKeys, ps.m_knownWorldKeys);
                    Merge(Commands, ps.m_knownCommands);
                    Dictionary<PlayerStatType, float> stats = ps.m_stats;
                    if (stats != null)
                    {
                        // The names of the stat types are cached per value.
                        foreach (KeyValuePair<PlayerStatType, float> kv in stats)
                        {
                            string name;
                            int sk = (int)kv.Key;
                            // Enum names are cached per numeric value so ToString runs once per
                            // stat type.
                            if (!StatNames.TryGetValue(sk, out name)) { name = kv.Key.ToString(); StatNames[sk] = name; }
                            float old;
                            // As in Merge, the highest value across stats entries wins.
                            if (!General.TryGetValue(name, out old) || kv.Value > old) General[name] = kv.Value;
                        }
                    }
                    Dictionary<string, float>[] enemies = ps.m_enemyStats;
                    // Each enemy dictionary is merged into Kills with the same highest-value rule.
                    if (enemies != null) for (int k = 0; k < enemies.Length; k++) Merge(Kills, enemies[k]);
                }
            }
            catch (Exception e) { Plugin.WarnOnce("stats", "Could not read the game statistics: " + e.Message); }
        }

        /// <summary>
        /// Keeps the larger value per key: if into has "a" = 3, a from value of 5 replaces it while
        /// 2 leaves it.
        /// </summary>
        private static void Merge(Dictionary<string, float> into, Dictionary<string, float> from)
        {
            if (from == null) return;
            foreach (KeyValuePair<string, float> kv in from)
            {
                float old;
                if (!into.TryGetValue(kv.Key, out old) || kv.Value > old) into[kv.Key] = kv.Value;
            }
        }

        internal static float Value(Dictionary<string, float> d, string key)
        {
            float v;
            // Null, empty or missing keys give 0.
            return !string.IsNullOrEmpty(key) && d.TryGetValue(key, out v) ? v : 0f;
        }

        internal static float Of(Dictionary<string, float> d, Entry e)
        {
            // The highest value among Prefab, Token and any Prefabs entries; when none is found
            // the result is 0.
            float v = Math.Max(Value(d, e.Prefab), Value(d, e.Token));
            if (e.Prefabs != null)
                for (int i = 0; i < e.Prefabs.Length; i++) v = Math.Max(v, Value(d, e.Prefabs[i]));
            return v;
        }
    }
}
