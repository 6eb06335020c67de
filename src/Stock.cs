/*
 * Counts the ingredients of the recipe open in the panel and records whether its crafting station
 * is in reach. Refresh does the counting and must run before Have, Enough, StationNear or HaveText
 * are read, since those only look at what it left behind. It rescans only when the interval has
 * passed or the selected recipe changes. Each rescan and each Forget raises Version, so readers
 * can tell that the counts changed. HaveText keeps its own per-recipe text caches on the entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SteamAD
{
    // Ingredient counts for the selected recipe only (one scan per 1.5 s, and only while a recipe is open):
    // everything the player carries plus nearby chests, matched by the item's m_shared.m_name.
    internal static class Stock
    {
        private const float Every = 1.5f;
        /// <summary>
        /// Total stack size per item name token, summed over every inventory counted.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Reused buffer for the radius query, emptied after each scan.
        /// </summary>
        private static readonly List<Piece> Near = new List<Piece>(64);
        private static string _countedStation;
        private static bool _stationNear;
        /// <summary>
        /// Far enough in the past that the first Refresh always counts.
        /// </summary>
        private static float _countedAt = -10f;
        /// <summary>
        /// Together with _countedAt, a sentinel that forces the next Refresh to count.
        /// </summary>
        private static int _countedRecipe = int.MinValue;
        internal static int Version;

        internal static void Forget()
        {
            // Resets both sentinels so the next Refresh counts at once.
            Counts.Clear(); Near.Clear(); _countedAt = -10f; _countedStation = null; _countedRecipe = int.MinValue; Version++;
        }

        private static void Add(Inventory inv)
        {
            if (inv == null) return;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name)) continue;
                // A missing name starts at 0, so stacks of the same item in different inventories
                // add up.
                int n; Counts.TryGetValue(item.m_shared.m_name, out n);
                Counts[item.m_shared.m_name] = n + item.m_stack;
            }
        }

        // The counted facts belong to the recipe that asked for them; a new selection counts at once.
        internal static void Refresh(Entry recipe)
        {
            float now = Time.unscaledTime;
            // The station is compared by string reference, not by content.
            bool same = _countedRecipe == recipe.Index && ReferenceEquals(_countedStation, recipe.Sub);
            // Also recounts if the clock reads earlier than the last count.
            if (now < _countedAt || now - _countedAt >= Every || !same)
            {
                _countedAt = now;
                _countedRecipe = recipe.Index;
                _countedStation = recipe.Sub;
                Version++;
                Counts.Clear();
                _stationNear = false;
                Player p = Player.m_localPlayer;
                // With no local player, the counts stay empty and the station counts as out of
                // reach.
                if (p == null) return;
                try
                {
                    Add(p.GetInventory());
                    float range = Cfg.ChestRange != null ? Cfg.ChestRange.Value : 0f;
                    if (range > 0f)
                    {
                        Near.Clear();
                        Piece.GetAllPiecesInRadius(p.transform.position, range, Near);
                        long me = p.GetPlayerID();
                        for (int i = 0; i < Near.Count; i++)
                        {
                            Piece piece = Near[i];
                            if (piece == null) continue;
                            Container c = piece.GetComponent<Container>();
                            // Tombstones are skipped even though they hold a container, and a
                            // private chest counts only for the player who built it.
                            if (c == null || piece.GetComponent<TombStone>() != null) continue;
                            if (c.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != me) continue;
                            Add(c.GetInventory());
                        }
                        // Cleared again so the buffer holds no pieces between scans.
                        Near.Clear();
                    }
                    // The game's own station test, level included.
                    if (recipe.Sub.IndexOf('$') >= 0)
                    {
                        // A Sub containing '$' is a station name token, and the station's level
                        // must reach StationMin and at least 1, so StationMin 0 still needs level
                        // 1. A Sub without '$' counts as in reach.
                        CraftingStation station = CraftingStation.HaveBuildStationInRange(recipe.Sub, p.transform.position);
                        _stationNear = station != null && station.GetLevel(true) >= Math.Max(1, recipe.StationMin);
                    }
                    else _stationNear = true;
                }
                catch (Exception e) { Counts.Clear(); Plugin.Warn("Ingredient count: " + e.Message); }
            }
        }

        /// <summary>
        /// A null or uncounted token counts as 0.
        /// </summary>
        internal static int Have(string token) { int n; return token != null && Counts.TryGetValue(token, out n) ? n : 0; }
        internal static bool Enough(Entry r)
        {
            // No ingredient list means never enough, while an empty list means always enough.
            if (r.ResTokens == null) return false;
            for (int i = 0; i < r.ResTokens.Length; i++)
                if (Have(r.ResTokens[i]) < r.ResAmounts[i]) return false;
            return true;
        }
        internal static bool StationNear { get { return _stationNear; } }
        // The text is rebuilt only when the count or the language changes.
        internal static string HaveText(Entry r, int i)
        {
            int h = Have(r.ResTokens[i]);
            // Recreates the cache when it is missing or sized for another ingredient list; -1
            // marks every slot as stale.
            if (r.HaveNow == null || r.HaveNow.Length != r.ResTokens.Length)
            {
                int n = r.ResTokens.Length;
                r.HaveNow = new int[n]; r.HaveTexts = new string[n];
                for (int k = 0; k < n; k++) r.HaveNow[k] = -1;
                r.HaveVersion = Translation.Version;
            }
            else if (r.HaveVersion != Translation.Version)
            {
                // A language change marks every slot stale without reallocating the arrays.
                r.HaveVersion = Translation.Version;
                 for (int k = 0; k < r.HaveNow.Length; k++) r.HaveNow[k] = -1;
            }
            if (r.HaveNow[i] != h || r.HaveTexts[i] == null)
            {
                r.HaveNow[i] = h;
                // Example: 3 needed and 5 counted gives "  x3   " followed by the translated
                // fact_have text filled with 5.
                r.HaveTexts[i] = "  x" + r.ResAmounts[i].ToString(CultureInfo.InvariantCulture) + "   " + Translation.T("fact_have", new object[] { h.ToString(CultureInfo.InvariantCulture) });
            }
            return r.HaveTexts[i];
        }
    }
}
