using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace SteamAD
{
    // Reads the Ultimate QOL mod's data without linking to it, so this mod keeps
    // working - minus those features - when it is not installed.
    //   - its trait stamp sits in world data under this key: the rolled flag in
    //     bit 8, the element at >> 4, the trait in the low four bits or at >> 12
    //   - its trait and element descriptions are entries in its translation files.
    internal static class UqolData
    {
        private static readonly int ZdoKey = "Igao.UQ.Trait".GetStableHashCode();
        private const int RolledFlag = 1 << 8;

        internal const int TraitCount = 20;
        internal const int ElementCount = 6;

        // ---------------------------------------------------------------------
        // Presence
        private static PluginInfo _info;
        private static bool _infoTried;
        private static string _folder;
        private static float _nextInfo;       // re-look-up by then, if the first missed

        // Null when absent. `ModName` for captions, `Info` for whether any of
        // these features should appear at all.
        internal static PluginInfo Info
        {
            get
            {
                // While the mod is not found, it is looked up again at most every 5 s. Once found,
                // the result is kept for good.
                if (_info == null && (!_infoTried || Time.unscaledTime > _nextInfo))
                {
                    _infoTried = true;
                    _nextInfo = Time.unscaledTime + 5f;
                    try
                    {
                        if (BepInEx.Bootstrap.Chainloader.PluginInfos
                                .TryGetValue(Integration.UqolGuid, out PluginInfo found))
                            _info = found;
                    }
                    catch { }
                }
                return _info;
            }
        }

        internal static string ModName
        {
            get
            {
                string n = Info?.Metadata == null ? null : (Info.Metadata.Name ?? Info.Metadata.GUID);
                return string.IsNullOrEmpty(n) ? "Ultimate QOL" : n.Replace('_', ' ');
            }
        }

        private static string Folder
        {
            get
            {
                // Only a found folder is cached; a null result is worked out again on the next
                // call.
                if (_folder != null) return _folder;
                PluginInfo info = Info;
                if (info == null || string.IsNullOrEmpty(info.Location)) return null;
                try { _folder = Path.GetDirectoryName(info.Location); }
                catch { _folder = null; }
                return _folder;
            }
        }

        // ---------------------------------------------------------------------
        // Descriptions, from the mod's own translation files. Only the tag,
        // trait and element entries are kept.
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Active = new Dictionary<string, string>(StringComparer.Ordinal);
        private static bool _hasTexts;
        private static int _textsVersion = -1;

        private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);
        private static readonly Regex ColorTag = new Regex("<color=#([0-9A-Fa-f]{6})", RegexOptions.Compiled);

        // Wanted keys are ci_tag_..., and ci_t / ci_e followed by a digit.
        private static bool Wanted(string key)
        {
            // The length of at least 5 guards the index reads of key[3] and key[4].
            if (key.Length < 5 || key[0] != 'c' || key[1] != 'i' || key[2] != '_') return false;
            // This must come before the digit test, since "ci_tag_" also has 't' at index 3 but no
            // digit at index 4.
            if (key.StartsWith("ci_tag_", StringComparison.Ordinal)) return true;
            if (key[3] != 't' && key[3] != 'e') return false;          // traits and elements only
            return char.IsDigit(key[4]);
        }

        private static void ReadInto(string path, Dictionary<string, string> into)
        {
            try
            {
                if (!File.Exists(path)) return;
                var all = new Dictionary<string, string>(StringComparer.Ordinal);
                Translation.ParseInto(File.ReadAllText(path, Encoding.UTF8), all);
                foreach (KeyValuePair<string, string> kv in all)
                    if (Wanted(kv.Key)) into[kv.Key] = kv.Value;
            }
            catch (Exception e) { Plugin.WarnOnce("uqtext", "Ultimate QOL texts could not be read: " + e.Message); }
        }

        private static void EnsureTexts()
        {
            // Texts are reloaded only when the translation version changes.
            if (_textsVersion == Translation.Version) return;
            _textsVersion = Translation.Version;

            string folder = Folder, lang = Translation.Current;
            if (folder == null) { _hasTexts = false; return; }
            string tdir = Path.Combine(folder, "Translations");

            // English is the fallback. It never changes, so it is read once.
            if (English.Count == 0) ReadInto(Path.Combine(tdir, "English.json"), English);
            // Cleared first so keys from the previous language do not linger when the new file
            // lacks them.
            Active.Clear();
            if (!string.Equals(lang, "English", StringComparison.Ordinal))
                ReadInto(Path.Combine(tdir, lang + ".json"), Active);

            // Without the first trait's tag the file is not of the expected shape.
            _hasTexts = English.Count > 0 && English.ContainsKey("ci_tag_t1");
        }

        internal static bool HasTraits
        {
            get { if (Info == null) return false; EnsureTexts(); return _hasTexts; }
        }

        internal static string Text(string key)
        {
            EnsureTexts();
            string s;
            if (Active.TryGetValue(key, out s)) return s;
            if (English.TryGetValue(key, out s)) return s;
            return null;
        }

        // A sentence break: a terminator, full-width ones included, followed by
        // space or the end.
        private static bool EndOfSentence(string s, int i)
        {
            char c = s[i];
            if (c != '.' && c != '!' && c != '?' && c != '\u3002' && c != '\uff01' && c != '\uff1f') return false;
            return i + 1 >= s.Length || char.IsWhiteSpace(s[i + 1]);
        }

        // The full description, without tags. When it holds more than two
        // sentences, the last two are dropped.
        internal static string Explain(string key)
        {
            string s = Text(key);
            if (string.IsNullOrEmpty(s)) return "";
            s = Tags.Replace(s, "").Trim();
            // The scan runs from the end. The third terminator from the end becomes the cut, kept
            // inclusively, so "A. B. C." becomes "A." and text with two or fewer sentences stays
            // whole.
            int f1 = -1, f2 = -1, cut = -1;
            for (int i = s.Length - 1; i >= 0; i--)
            {
                if (!EndOfSentence(s, i)) continue;
                if (f1 < 0) f1 = i;
                else if (f2 < 0) f2 = i;
                else { cut = i; break; }
            }
            if (cut >= 0) s = s.Substring(0, cut + 1);
            return s.Trim();
        }

        // The colour the mod's text gives an effect, so the report reads the same way.
        internal static Color ColorOf(string helpKey)
        {
            string s = Text(helpKey);
            if (!string.IsNullOrEmpty(s))
            {
                // Only the first colour tag in the text is used.
                Match m = ColorTag.Match(s);
                if (m.Success)
                {
                    try
                    {
                        string h = m.Groups[1].Value;
                        return new Color(Convert.ToInt32(h.Substring(0, 2), 16) / 255f,
                                         Convert.ToInt32(h.Substring(2, 2), 16) / 255f,
                                         Convert.ToInt32(h.Substring(4, 2), 16) / 255f, 1f);
                    }
                    catch { }
                }
            }
            return new Color(1f, 0.78f, 0.2f, 1f);     // gold, used when there is no colour
        }

        // ---------------------------------------------------------------------
        // The stamp. false when this creature was not rolled at all.
        internal static bool Decode(int v, out int trait, out int element)
        {
            trait = 0; element = 0;
            if ((v & RolledFlag) == 0) return false;
            int a = v & 15;
            // The low four bits only reach 15, so traits above that are stored at >> 12 with the
            // low bits zero. For example, 0x100 | (3 << 4) | 7 gives trait 7, element 3, and (17
            // << 12) | 0x100 | (2 << 4) gives trait 17, element 2.
            trait = a != 0 ? a : (v >> 12) & 31;
            // An out-of-range trait or element becomes 0, but the stamp still counts as rolled and
            // true is returned.
            if (trait > TraitCount) trait = 0;
            element = (v >> 4) & 15;
            if (element > ElementCount) element = 0;
            return true;
        }

        internal static int ValueOf(Character c)
        {
            if (c == null) return 0;
            ZNetView view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return 0;
            ZDO z = view.GetZDO();
            return z == null ? 0 : z.GetInt(ZdoKey, 0);
        }

        // ---------------------------------------------------------------------
        // Traits counted as they are seen, one count per creature.
        //   0 unknown | <0 how often no stamp was found | >0 the stamp
        private static readonly Dictionary<int, int> State = new Dictionary<int, int>();

        /// <summary>
        /// Index 0 stays null; valid traits and elements run from 1, so a decoded value indexes
        /// directly.
        /// </summary>
        internal static readonly string[] TraitKeys = new string[TraitCount + 1];
        internal static readonly string[] ElementKeys = new string[ElementCount + 1];

        static UqolData()
        {
            for (int t = 1; t <= TraitCount; t++) TraitKeys[t] = "uqtrait:t" + t;
            for (int e = 1; e <= ElementCount; e++) ElementKeys[e] = "uqtrait:e" + e;
        }

        internal static void Forget() { State.Clear(); }

        // true when a creature carrying a trait or an element not seen before has
        // just been seen.
        internal static bool Note(Character c, int id)
        {
            State.TryGetValue(id, out int seen);
            if (seen > 0) return false;                   // already counted
            if (seen <= -6)
            {
                // After several misses, rechecked only every tenth time.
                State[id] = seen - 1;
                // This tests the count from before the decrement, so with seen at -10 the creature
                // is rechecked and -11 is stored.
                if (((-seen) % 10) != 0) return false;
            }

            int v = ValueOf(c), trait, el;
            if (!Decode(v, out trait, out el))
            {
                // This clears only on a miss, so a map grown past 4000 ids empties and every
                // creature is looked at again.
                if (State.Count > 4000) State.Clear();
                // At -6 and below the miss was already recorded above, so it must not be
                // decremented twice. The first five misses are each checked in full.
                if (seen > -6) State[id] = seen - 1;
                return false;
            }
            // A stamp with bit 8 set is stored, which marks the id as counted from then on.
            State[id] = v;

            bool newC = false;
            if (trait > 0 && Store.Seen.Add(TraitKeys[trait])) newC = true;
            if (el   > 0 && Store.Seen.Add(ElementKeys[el]))   newC = true;
            return newC;
        }

        // Call on a kill.
        internal static bool Killed(Character c)
        {
            int t, e;
            // Each kill is counted, whatever Note has already recorded for the creature.
            if (!Decode(ValueOf(c), out t, out e)) return false;

            bool any = false;
            if (t > 0) { Count(TraitKeys[t]); any = true; }
            if (e > 0) { Count(ElementKeys[e]); any = true; }
            return any;
        }

        // The kill count is kept beside the seen flag.
        private static void Count(string key)
        {
            Store.Seen.Add(key);
            // The "uqk." prefix keeps the kill count apart from the seen key of the same name.
            string nk = "uqk." + key;
            Store.Nums.Set(nk, Store.Nums.Get(nk) + 1);
        }

        // ---------------------------------------------------------------------
        // The Ultimate QOL pickup list settings.

        private const string Section = "150 - Performance (personal)";
        private static BepInEx.Configuration.ConfigEntry<bool> _feedOn;
        private static BepInEx.Configuration.ConfigEntry<int> _feedCorner;
        private static BepInEx.Configuration.ConfigEntry<int> _feedLines;
        private static BepInEx.Configuration.ConfigEntry<int> _feedSize;

        // 3 s: an on/off switch does not need a config read every frame.
        private static float _nextFeed;
        internal static int FeedCorner = -1, FeedLines = 6, FeedSize = 100;

        internal static void RefreshFeed()
        {
            float now = Time.unscaledTime;
            if (now < _nextFeed) return;
            _nextFeed = now + 3f;

            var info = Info;
            if (info == null || info.Instance == null) { FeedCorner = -1; return; }
            try
            {
                var cfg = info.Instance.Config;
                // Entries are cached once found. A missing PickupList switch turns the list off
                // and is looked up again after 3 s.
                if (_feedOn == null && !cfg.TryGetEntry(Section, "PickupList", out _feedOn)) { FeedCorner = -1; return; }
                if (_feedCorner == null) cfg.TryGetEntry(Section, "PickupListCorner", out _feedCorner);
                if (_feedLines == null) cfg.TryGetEntry(Section, "PickupListLines", out _feedLines);
                if (_feedSize == null) cfg.TryGetEntry(Section, "PickupListSize", out _feedSize);

                // -1 means the list is off. When the corner entry is missing, corner 3 is used.
                FeedCorner = _feedOn.Value ? (_feedCorner != null ? Mathf.Clamp(_feedCorner.Value, 0, 3) : 3) : -1;
                FeedLines = _feedLines != null ? Mathf.Clamp(_feedLines.Value, 1, 12) : 6;
                FeedSize = _feedSize != null ? Mathf.Clamp(_feedSize.Value, 50, 200) : 100;
            }
            catch { FeedCorner = -1; }
        }
    }
}
