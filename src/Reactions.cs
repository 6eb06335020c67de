using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SteamAD
{
    // What the local player's own hits revealed about a creature's damage modifiers (Resistant, Immune,
    // Weak...). The memory is kept per character in the save, and each revealed modifier is stored once.
    internal static class Reactions
    {
        // The ten damage kinds a hit can carry, in the order of their display tokens.
        private static readonly HitData.DamageType[] Types = { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Chop,
            HitData.DamageType.Pickaxe, HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit };
        /// <summary>
        /// Parallel to Types: index i in both arrays names the same damage kind, and that index is
        /// what the save stores, so reordering either array changes what existing saved tokens
        /// mean.
        /// </summary>
        private static readonly string[] TypeTokens = { "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_chop", "$inventory_pickaxe",
            "$inventory_fire", "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit" };
        // HitData's modifier names; remembered as index+1 (0 = not revealed).
        private static readonly string[] ModifierNames = { "Normal", "Resistant", "VeryResistant", "SlightlyResistant", "Weak", "VeryWeak", "SlightlyWeak", "Immune" };

        /// <summary>
        /// One byte per damage kind for each entry: 0 = not revealed, otherwise the ModifierNames index plus
        /// one.
        /// </summary>
        private static readonly Dictionary<Entry, byte[]> Known = new Dictionary<Entry, byte[]>();
        /// <summary>
        /// Keyed by Unity instance id; a null value records that the character has no creature
        /// entry, so it is not looked up again.
        /// </summary>
        private static readonly Dictionary<int, Entry> ByInstance = new Dictionary<int, Entry>();
        /// <summary>
        /// Display lines per entry for the normal and the reveal mode; the shared None array
        /// records "nothing to show" so the miss is not rebuilt.
        /// </summary>
        private static readonly Dictionary<Entry, string[]> Texts = new Dictionary<Entry, string[]>();
        private static readonly Dictionary<Entry, string[]> RevealTexts = new Dictionary<Entry, string[]>();

        private static Player _for;
        private static int _catVersion = -1;
        private static int _textVersion = -1;
        private static readonly string[] None = new string[0];

        // Drops every cache.
        internal static void Forget()
        {
            Known.Clear();
            ByInstance.Clear();
            Texts.Clear();
            RevealTexts.Clear();
            _for = null;
            _catVersion = -1;
        }

        // Rebuilds what this character has revealed from the save ("<key>|<type>|<mod>" tokens); tokens that
        // do not parse or name an unknown entry are skipped.
        private static void Ensure()
        {
            Player p = Store.Current;
            // Rebuilds only when the character or the catalog version changes; with no character
            // the check never passes, so every call clears and leaves nothing known.
            if (p != null && ReferenceEquals(p, _for) && _catVersion == Catalog.Version) return;
            Known.Clear();
            ByInstance.Clear();
            Texts.Clear();
            RevealTexts.Clear();
            _for = p;
            _catVersion = Catalog.Version;
            if (p == null) return;
            foreach (string token in Store.Resist.Set)
            {
                // Parsed from the end so the key keeps any '|' of its own: for "k|2|4", cut2 ends
                // the key "k", ti = 2 and mi = 4.
                int cut = token.LastIndexOf('|'), cut2, ti, mi;
                Entry e;
                // Rejects a token with fewer than two bars or an empty key.
                if (cut <= 0 || (cut2 = token.LastIndexOf('|', cut - 1)) <= 0) continue;
                if (!int.TryParse(token.Substring(cut2 + 1, cut - cut2 - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ti) ||
                    !int.TryParse(token.Substring(cut + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out mi)) continue;
                // Out-of-range indexes are dropped so they can never index past a slot or the ModifierNames
                // array.
                if (ti < 0 || ti >= Types.Length || mi < 0 || mi >= ModifierNames.Length) continue;
                if (!Catalog.ByKey.TryGetValue(token.Substring(0, cut2), out e)) continue;       // mod removed: kept on file, ignored
                // Saved as the bare ModifierNames index, held in memory plus one; a second token for the
                // same entry and kind overwrites the first.
                Slot(e)[ti] = (byte)(mi + 1);
            }
        }

        private static byte[] Slot(Entry e)
        {
            byte[] s;
            // Created lazily as all zeros, meaning nothing revealed yet.
            if (!Known.TryGetValue(e, out s)) { s = new byte[Types.Length]; Known[e] = s; }
            return s;
        }

        private static float Amount(HitData.DamageTypes d, int i)
        {
            // Case numbers must follow the order of Types.
            switch (i)
            {
                case 0: return d.m_blunt;   case 1: return d.m_slash;  case 2: return d.m_pierce; case 3: return d.m_chop;
                case 4: return d.m_pickaxe; case 5: return d.m_fire;   case 6: return d.m_frost;  case 7: return d.m_lightning;
                case 8: return d.m_poison;  default: return d.m_spirit;
            }
        }

        private static Entry EntryOf(Character c)
        {
            // One resolve per character instead of a string build plus two dictionary lookups per hit.
            int id = c.GetInstanceID();
            Entry hit;
            if (ByInstance.TryGetValue(id, out hit)) return hit;
            // Bounds the cache: past 400 characters it is emptied whole and refilled as hits
            // arrive.
            if (ByInstance.Count > 400) ByInstance.Clear();        // forget, rebuild as needed
            // Prefab name first, then the display name token as a fallback.
            hit = (Catalog.CreatureByPrefab.TryGetValue(Utils.GetPrefabName(c.gameObject), out hit)) ? hit :
                  (Catalog.CreatureByToken.TryGetValue(c.m_name, out hit) ? hit : null);
            ByInstance[id] = hit;                                  // null = not a creature entry; cached too
            return hit;
        }

        // Only the local player's own hits on a non-player character, and only new information.
        internal static void OnHit(Character target, HitData hit)
        {
            if (target == null || hit == null) return;
            Player me = Player.m_localPlayer;
            if (me == null || target is Player || !Catalog.Ready) return;
            if (Store.Current == null) return;                  // world not loaded yet
            if (hit.GetAttacker() != me) return;                // own hits only
            Entry entry = EntryOf(target);
            if (entry == null) return;
            // Must run before Slot so a changed character or catalog clears the old memory before
            // anything new is written into it.
            Ensure();
            byte[] seen = Slot(entry);
            // Stops early once every kind is known; there is nothing left to learn from this
            // creature.
            bool full = true;
            for (int j = 0; j < seen.Length; j++) if (seen[j] == 0) { full = false; break; }
            if (full) return;
            HitData.DamageTypes d = hit.m_damage;
            HitData.DamageModifiers dm = target.m_damageModifiers;
            bool found = false;
            for (int i = 0; i < Types.Length; i++)
            {
                // Only kinds this hit actually carried count; a modifier for damage not dealt
                // stays unrevealed.
                if (seen[i] != 0 || Amount(d, i) <= 0f) continue;
                int m = Array.IndexOf(ModifierNames, dm.GetModifier(Types[i]).ToString());
                if (m < 0) continue;                                // a modifier without a listed name is not recorded
                seen[i] = (byte)(m + 1);
                // Written as the bare index; Ensure adds the one back when loading.
                Store.Resist.Add(entry.Key + "|" + i.ToString(CultureInfo.InvariantCulture) + "|" + m.ToString(CultureInfo.InvariantCulture));
                found = true;
            }
            // Drops both cached texts so the next Lines call shows the new reaction.
            if (found) { Texts.Remove(entry); RevealTexts.Remove(entry); }
        }

        private static void CheckLanguage()
        {
            // A language change invalidates every built line in both modes.
            if (_textVersion == Translation.Version) return;
            _textVersion = Translation.Version;
            Texts.Clear();
            RevealTexts.Clear();
        }

        // The reactions shown on a creature card: what my hits revealed, plus — in reveal mode only — the
        // non-normal modifiers of the creature's prefab (read through ZNetScene.GetPrefab).
        internal static string[] Lines(Entry e, bool reveal)
        {
            if (e == null || e.Kind != Kind.Creature) return null;
            Ensure();
            CheckLanguage();
            // Separate caches because reveal mode adds the prefab's modifiers to the same entry.
            Dictionary<Entry, string[]> texts = reveal ? RevealTexts : Texts;
            string[] lines;
            if (texts.TryGetValue(e, out lines)) return lines.Length == 0 ? null : lines;
            byte[] seen;
            // seen stays null for a creature never hit; the loop below allows for that.
            Known.TryGetValue(e, out seen);
            int[] levels = new int[Types.Length];
            bool any = false;
            for (int i = 0; i < levels.Length; i++)
                if (seen != null && seen[i] != 0) { levels[i] = seen[i]; any = true; }
            if (reveal)
            {
                Character prefab = null;
                // Any failure reading the prefab falls back to showing only what was revealed by
                // hits.
                try
                {
                    ZNetScene scene = ZNetScene.instance;
                    GameObject po = scene != null && e.Prefab.Length > 0 ? scene.GetPrefab(e.Prefab) : null;
                    prefab = po != null ? po.GetComponent<Character>() : null;
                }
                catch { prefab = null; }
                if (prefab != null)
                {
                    HitData.DamageModifiers dm = prefab.m_damageModifiers;
                    for (int i = 0; i < levels.Length; i++)
                    {
                        // A modifier revealed by hits is kept over the prefab's value.
                        if (levels[i] != 0) continue;
                        int m = Array.IndexOf(ModifierNames, dm.GetModifier(Types[i]).ToString());
                        if (m > 0) { levels[i] = m + 1; any = true; }    // Normal (0) is not worth showing on every card
                    }
                }
            }
            // Caches the empty result too, so a creature with nothing to show is not rebuilt on
            // every call.
            if (!any) { texts[e] = None; return null; }
            List<string> list = new List<string>(Types.Length);
            // Lines follow the order of Types, not the order of discovery.
            for (int i = 0; i < levels.Length; i++)
                if (levels[i] != 0)
                    list.Add(GameAccess.Name(TypeTokens[i], Types[i].ToString()) + ": " + Translation.T("res_" + ModifierNames[levels[i] - 1]));
            lines = list.ToArray();
            texts[e] = lines;
            return lines;
        }
    }
}
