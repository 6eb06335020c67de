/*
 * Keeps a character's discovery records in memory and writes them into the player's custom-data
 * dictionary as strings. Sync loads every set, both number maps and the journal when a different
 * Player object appears, flushing the previous one first. It then works out a world number that
 * picks which per-world place set is active. Changes set dirty flags, and Flush writes only what
 * is dirty, at most every five seconds unless forced; BeforeSave and Reset force it. Helpers add
 * first-visit times, read-text records, new-card marking and a capped, de-duplicated journal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SteamAD
{
    // One string-to-number map that keeps track of whether it has changed.
    internal sealed class NumMap
    {
        /// <summary>
        /// Name under which the whole map is stored as one string in the custom data.
        /// </summary>
        internal readonly string Key;
        /// <summary>
        /// Set by Set when a value actually changes. Load and Save clear it, so Save writes nothing
        /// again until the next change.
        /// </summary>
        internal bool Dirty;
        internal readonly Dictionary<string, double> Map = new Dictionary<string, double>(StringComparer.Ordinal);

        internal NumMap(string key) { Key = key; }

        /// <summary>
        /// Example: "a;b=c" becomes "a,b-c", so two keys that differ only in these characters share
        /// one entry.
        /// </summary>
        private static string Clean(string s)
        {
            // these are used as separators when saving, so strip them out of the key
            return (s.IndexOf(';') >= 0 || s.IndexOf('=') >= 0) ? s.Replace(';', ',').Replace('=', '-') : s;
        }

        /// <summary>
        /// Null or missing keys read as 0.0, so a stored zero can only be told apart from an absent
        /// key with Has.
        /// </summary>
        internal double Get(string k) { double v; return k != null && Map.TryGetValue(Clean(k), out v) ? v : 0.0; }
        internal bool Has(string k) { return k != null && Map.ContainsKey(Clean(k)); }

        internal void Set(string k, double v)
        {
            // Null or empty keys are ignored.
            if (string.IsNullOrEmpty(k)) return;
            k = Clean(k);
            double old;
            // Writing the value already stored leaves Dirty unchanged, so no save is triggered.
            if (Map.TryGetValue(k, out old) && old == v) return;
            Map[k] = v;
            Dirty = true;
        }

        /// <summary>
        /// Starts from 0.0 for a missing key, so Add("k", 2) on an empty map stores 2.
        /// </summary>
        internal void Add(string k, double delta) { Set(k, Get(k) + delta); }

        internal void Load(Dictionary<string, string> data)
        {
            // Replaces all contents: the map is emptied and marked clean even when nothing is
            // stored under Key.
            Map.Clear();
            Dirty = false;
            string s;
            if (data == null || !data.TryGetValue(Key, out s) || string.IsNullOrEmpty(s)) return;
            string[] parts = s.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                // The last '=' splits key from value. An entry with no '=' or an empty key (eq <=
                // 0), or a value that doesn't parse, is skipped. Example: "abc=12.5" gives key
                // "abc" and value 12.5.
                int eq = parts[i].LastIndexOf('=');
                double v;
                if (eq <= 0 || !double.TryParse(parts[i].Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                // A repeated key keeps the later value.
                Map[parts[i].Substring(0, eq)] = v;
            }
        }

        internal void Save(Dictionary<string, string> data)
        {
            if (!Dirty || data == null) return;
            Dirty = false;
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (KeyValuePair<string, double> kv in Map)
            {
                if (!first) sb.Append(';');
                first = false;
                // "R" round-trip format with the invariant culture, so Load parses back the same
                // double whatever the locale.
                sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            // An empty map still writes an empty string under Key.
            data[Key] = sb.ToString();
        }
    }

    internal static class Store
    {
        /// <summary>
        /// Number of cards marked new by the last MarkNewCards call.
        /// </summary>
        internal static int NewSinceLast;
        /// <summary>
        /// Raised on every journal add and reload, so a reader can compare it to notice changes.
        /// </summary>
        internal static int JournalVersion;

        /// <summary>
        /// The journal keeps at most this many items, dropping the oldest first.
        /// </summary>
        private const int JournalMax = 120;
        private const string JournalKey = "SAD.diary";

        internal static readonly StrSet Seen = new StrSet("SAD.seen");
        internal static readonly StrSet Tamed = new StrSet("SAD.tamed");
        internal static readonly StrSet Bred = new StrSet("SAD.bred");
        internal static readonly StrSet Ridden = new StrSet("SAD.ridden");
        internal static readonly StrSet Places = new StrSet("SAD.places");
        internal static readonly StrSet Dungeons = new StrSet("SAD.dungeons");
        internal static readonly StrSet Entered = new StrSet("SAD.entered");
        internal static readonly StrSet Events = new StrSet("SAD.events");
        internal static readonly StrSet Traders = new StrSet("SAD.traders");
        internal static readonly StrSet Fav = new StrSet("SAD.fav");
        internal static readonly StrSet Goals = new StrSet("SAD.goals");
        internal static readonly StrSet Revealed = new StrSet("SAD.revealed");
        internal static readonly StrSet Resist = new StrSet("SAD.res");
        /// <summary>
        /// General counters, all stored together as one string.
        /// </summary>
        internal static readonly NumMap Nums = new NumMap("SAD.num");
        /// <summary>
        /// First-visit minutes keyed by the ShortHash of a key; only reached through FirstOf and
        /// SetFirst.
        /// </summary>
        private static readonly NumMap First = new NumMap("SAD.first");
        internal static readonly StrSet CatSeen = new StrSet("SAD.cat");
        internal static readonly StrSet Maxed = new StrSet("SAD.maxed");
        internal static readonly StrSet Biomes = new StrSet("SAD.biomes");
        internal static readonly StrSet PlaceLabels = new StrSet("SAD.placelbl");
        internal static readonly StrSet ReadTexts = new StrSet("SAD.texts");
        // "hash|world|x|z|biome|minutes" — the text itself isn't kept, only these numbers.
        internal static readonly StrSet TextInfo = new StrSet("SAD.textinfo");
        internal static readonly StrSet Vegvisir = new StrSet("SAD.vegv");
        internal static readonly StrSet Altars = new StrSet("SAD.altar");
        internal static readonly StrSet Summoned = new StrSet("SAD.summoned");

        // keys that got their own card since the last check.
        internal static readonly HashSet<string> NewKeys = new HashSet<string>(StringComparer.Ordinal);

        // One set per world, keyed by the world's number.
        internal static StrSet WorldPlaces = new StrSet("SAD.wp.0");

        /// <summary>
        /// Journal items in the order they were added; Flush writes them in this order.
        /// </summary>
        internal static readonly List<JournalItem> Journal = new List<JournalItem>();

        /// <summary>
        /// The sets that Sync loads and Flush saves as a group; WorldPlaces, Nums and First are
        /// handled separately. A set left out of this array is neither loaded nor saved.
        /// </summary>
        private static readonly StrSet[] Sets = new StrSet[]
        {
            Seen, Tamed, Bred, Ridden, Places, Dungeons, Entered, Events, Traders, Fav, Goals, Revealed, Resist,
            CatSeen, Vegvisir, Altars, Summoned, Maxed, Biomes, PlaceLabels, ReadTexts, TextInfo
        };

        // The number from the first visit. Zero if there was never one.
        internal static double FirstOf(string key)
        {
            // The key is hashed before lookup, as SetFirst does, so both must be given the same
            // key string.
            return string.IsNullOrEmpty(key) ? 0 : First.Get(ShortHash(key));
        }

        // Only the first time, so a later visit can't move it.
        internal static void SetFirst(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            string k = ShortHash(key);
            // Has guards the write, so only the first call stores a value; the floor keeps whole
            // minutes.
            if (!First.Has(k)) First.Set(k, Math.Floor(NowMinutes()));
        }

        // 32-bit FNV-1a, same answer in every .NET. Not for secrecy, just small and fixed.
        internal static string ShortHash(string s)
        {
            // FNV offset basis and prime; each UTF-16 char is XORed in as a whole. The result is
            // lowercase hex without leading zeros, at most eight digits.
            uint h = 2166136261u;
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            return h.ToString("x");
        }

        // Zero until a world has been read.
        internal static long WorldId { get { return _world != long.MinValue ? _world : 0L; } }

        // A ';' in the text is changed to ',' before hashing.
        private static string TextHash(string text)
        {
            // A text and the same text with ';' turned into ',' therefore share one hash.
            return ShortHash(text.IndexOf(';') < 0 ? text : text.Replace(';', ','));
        }

        // Where and when a text was read, without its words. Only the first time counts.
        internal static void RecordText(string text, Vector3 pos, bool hasPos)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Records begin with the hash and a '|', so the prefix test finds an earlier record of
            // the same text.
            string key = TextHash(text), start = key + "|";
            // A linear scan over every record; any match ends the method, so the first record is
            // kept.
            foreach (string old in TextInfo.Set)
            {
                if (old.StartsWith(start, StringComparison.Ordinal)) return;
            }
            Heightmap.Biome biome = 0;
            // Biome stays 0 when there is no position or the lookup throws.
            if (hasPos) { try { biome = Heightmap.FindBiome(pos); } catch { } }
            // Coordinates keep at most one decimal, e.g. x = 12.34 gives "12.3". Without a
            // position both fields are empty, which TextPlaceOf reads as no position.
            TextInfo.Add(key + "|" + WorldId.ToString(CultureInfo.InvariantCulture)
                + "|" + (hasPos ? pos.x.ToString("0.#", CultureInfo.InvariantCulture) : "")
                + "|" + (hasPos ? pos.z.ToString("0.#", CultureInfo.InvariantCulture) : "")
                + "|" + ((int)biome).ToString(CultureInfo.InvariantCulture)
                + "|" + Math.Floor(NowMinutes()).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Decoded form of one TextInfo record; every field defaults to false or zero.
        /// </summary>
        internal struct TextPlace
        {
            internal bool Known, SameWorld, HasPos;
            internal Vector3 Pos;
            internal Heightmap.Biome Biome;
            internal double Minutes;
        }

        // What was remembered about a text; nothing is known if it was never recorded.
        internal static TextPlace TextPlaceOf(string text)
        {
            TextPlace place = new TextPlace();
            if (string.IsNullOrEmpty(text)) return place;
            string start = TextHash(text) + "|";
            foreach (string line in TextInfo.Set)
            {
                if (!line.StartsWith(start, StringComparison.Ordinal)) continue;
                string[] f = line.Split('|');
                // A record with fewer than six fields stops the search with nothing known.
                if (f.Length < 6) break;
                place.Known = true;
                long world;
                float x, z = 0f;
                int biome;
                double minutes;
                // A stored world of 0 never counts as the same world, even when WorldId is also 0.
                place.SameWorld = long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out world)
                    && world == WorldId && world != 0L;
                place.HasPos = float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
                // Only x and z are stored, so y is 0.
                if (place.HasPos) place.Pos = new Vector3(x, 0, z);
                if (int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out biome)) place.Biome = (Heightmap.Biome)biome;
                // If minutes won't parse, Known and the fields already read stay set and Minutes
                // stays 0.
                if (!double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes)) break;
                place.Minutes = minutes;
                break;
            }
            return place;
        }

        /// <summary>
        /// The Player whose data is loaded; while null, Flush does nothing and Ready is false.
        /// </summary>
        private static Player _player;
        private static ZNet _znet;
        /// <summary>
        /// long.MinValue means no world number has been read yet for this player.
        /// </summary>
        private static long _world = long.MinValue;
        private static bool _journalDirty;
        /// <summary>
        /// Unscaled time before which an unforced Flush returns without writing.
        /// </summary>
        private static float _nextFlush;

        internal static bool Ready { get { return _player != null; } }
        internal static Player Current { get { return _player; } }

        /// <summary>
        /// Loading only happens when the Player object changes; the world is read again only when
        /// the ZNet instance changes or no world number is held.
        /// </summary>
        internal static void Sync(Player p)
        {
            if (p == null) return;
            Dictionary<string, string> data = p.m_customData;
            if (data == null) return;

            // Reference comparison, so a different Player object reloads even for the same
            // character.
            if ((object)p != _player)
            {
                // Writes the previous player's dirty data before the sets are reloaded from the
                // new one.
                Flush(true);
                _player = p;
                for (int i = 0; i < Sets.Length; i++) Sets[i].Load(data);
                Nums.Load(data);
                First.Load(data);
                LoadJournal(data);
                // Forces the world block below to run for the new player.
                _world = long.MinValue;
                _znet = null;
            }

            ZNet net = ZNet.instance;
            if (!object.ReferenceEquals(net, _znet) || _world == long.MinValue)
            {
                _znet = net;
                long uid = 0;
                try { uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; } catch { }
                if (uid == 0)
                {
                    // No real number yet, so it is read again next time.
                    _znet = null;
                    // The game may send back 0 while it gets ready, so a number made from
                    // the world name stands in meanwhile.
                    try
                    {
                        string name = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
                        // The hex hash is parsed back to a uint and 1 is added, so the number lies
                        // between 1 and 4294967296 and is never 0.
                        if (!string.IsNullOrEmpty(name)) uid = Convert.ToUInt32(ShortHash(name), 16) + 1L;
                    }
                    catch { }
                }
                if (uid != _world)
                {
                    // The outgoing world's set is saved before it is replaced, since Flush only
                    // sees the current one.
                    if (WorldPlaces.Dirty && _player != null) WorldPlaces.Save(data);
                    _world = uid;
                    // Each world number gets its own key, e.g. uid 123 uses "SAD.wp.123"; a uid of
                    // 0 uses "SAD.wp.0".
                    WorldPlaces = new StrSet("SAD.wp." + uid.ToString(CultureInfo.InvariantCulture));
                    WorldPlaces.Load(data);
                }
            }
        }

        internal static void Reset()
        {
            Flush(true);
            _player = null;
        }

        internal static void BeforeSave(Player p)
        {
            // Only the loaded player is flushed; any other Player is ignored.
            if (p != null && (object)p == _player) Flush(true);
        }

        internal static void Flush(bool force)
        {
            if (_player == null) return;
            float now = Time.unscaledTime;
            // Every 5 seconds is plenty since the game saves on its own anyway.
            if (!force && now < _nextFlush) return;
            // Set before writing, so even a failed or skipped write waits five seconds before the
            // next unforced try.
            _nextFlush = now + 5f;
            try
            {
                Dictionary<string, string> data = _player.m_customData;
                if (data == null) return;
                for (int i = 0; i < Sets.Length; i++) Sets[i].Save(data);
                Nums.Save(data);
                First.Save(data);
                WorldPlaces.Save(data);
                if (_journalDirty)
                {
                    _journalDirty = false;
                    // The character data only keeps strings, so "ticks|stage|key" is joined with ';'.
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < Journal.Count; i++)
                    {
                        if (i > 0) sb.Append(';');
                        // Example item: "ticks|2|somekey", with the stage written as its integer
                        // value.
                        sb.Append(Journal[i].Ticks.ToString(CultureInfo.InvariantCulture)).Append('|')
                          .Append(((int)Journal[i].Stage).ToString(CultureInfo.InvariantCulture)).Append('|')
                          .Append(Journal[i].Key);
                    }
                    data[JournalKey] = sb.ToString();
                }
            }
            catch (Exception e) { Plugin.Warn("Could not store the discoveries: " + e.Message); }
        }

        // Minutes since 2020.
        internal static double NowMinutes()
        {
            // Fractional minutes; callers floor it where whole minutes are stored.
            return (DateTime.UtcNow - new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMinutes;
        }

        // Marks which cards have not been checked yet. The first time
        // does not count since the character just made all the discoveries.
        internal static void MarkNewCards(List<Entry> all)
        {
            // Reset first, so with no player loaded nothing is marked new.
            NewKeys.Clear();
            NewSinceLast = 0;
            if (_player == null) return;
            // An empty CatSeen means the first check: every card is recorded as seen but none is
            // marked new.
            bool first = CatSeen.Count == 0;
            for (int i = 0; i < all.Count; i++)
            {
                // CatSeen holds ShortHash values while NewKeys holds the full keys.
                string k = ShortHash(all[i].Key);
                if (CatSeen.Contains(k)) continue;
                if (!first) NewKeys.Add(all[i].Key);
                CatSeen.Add(k);
            }
            NewSinceLast = NewKeys.Count;
        }

        // Moves favourites, goals and revealed cards from an old key to the entry's current key.
        internal static void NormalizeKeys(Dictionary<string, Entry> byKey)
        {
            StrSet[] sets = new StrSet[] { Fav, Goals, Revealed };
            for (int s = 0; s < sets.Length; s++)
            {
                // A copy is iterated because entries are removed and added inside the loop.
                List<string> keys = new List<string>(sets[s].Set);
                for (int i = 0; i < keys.Count; i++)
                {
                    Entry entry;
                    // Keys unknown to byKey, or already equal to the entry's key, are left as they
                    // are.
                    if (!byKey.TryGetValue(keys[i], out entry) || entry.Key == keys[i]) continue;
                    sets[s].Remove(keys[i]);
                    sets[s].Add(entry.Key);
                }
            }
        }

        internal static void AddJournal(string key, St stage)
        {
            if (string.IsNullOrEmpty(key)) return;
            // ';' and '|' separate items and fields when saved, so they become ',' and '/'.
            if (key.IndexOf(';') >= 0 || key.IndexOf('|') >= 0) key = key.Replace(';', ',').Replace('|', '/');
            // The same stage and key already present stops the add, so each pair appears once.
            for (int i = 0; i < Journal.Count; i++)
                if (Journal[i].Stage == stage && Journal[i].Key == key) return;

            JournalItem it;
            it.Ticks = DateTime.UtcNow.Ticks;
            it.Stage = stage;
            it.Key = key;
            Journal.Add(it);
            // Example: at 121 items the first one is removed, leaving the newest 120.
            if (Journal.Count > JournalMax) Journal.RemoveRange(0, Journal.Count - JournalMax);
            _journalDirty = true;
            JournalVersion++;
        }

        private static void LoadJournal(Dictionary<string, string> data)
        {
            Journal.Clear();
            _journalDirty = false;
            // Raised even when nothing is stored, so readers see the cleared journal.
            JournalVersion++;
            string s;
            if (!data.TryGetValue(JournalKey, out s) || string.IsNullOrEmpty(s)) return;
            string[] lines = s.Split(';');
            for (int i = 0; i < lines.Length; i++)
            {
                string[] f = lines[i].Split('|');
                long ticks;
                int stage;
                // Items with too few fields or numbers that don't parse are skipped.
                if (f.Length < 3) continue;
                if (!long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) continue;
                if (!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stage)) continue;
                JournalItem it;
                it.Ticks = ticks;
                it.Stage = (St)stage;
                it.Key = f[2];
                // A copy written twice is skipped, and the journal gets saved again without it.
                bool dup = false;
                for (int k = 0; k < Journal.Count; k++)
                    if (Journal[k].Stage == it.Stage && Journal[k].Key == it.Key) { dup = true; break; }
                if (dup) { _journalDirty = true; continue; }
                Journal.Add(it);
            }
        }
    }
}
