/*
 * Wraps the game calls the mod needs so that each returns a neutral value instead of throwing.
 * These cover key state, whether typing or a menu owns the keyboard, localized text, readable
 * fallback names, item icons and a center-screen message. The localization object is found once by
 * reflection, and its Localize method is bound to a cached delegate that is rebuilt whenever the
 * instance object changes. Name and TryName build on Localize and treat a result starting with '['
 * or '$' as unresolved. ItemName and PieceName fall back to Humanize of the prefab name when the
 * database, scene or component is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using HarmonyLib;

namespace SteamAD
{
    // The few places that talk to game internals.
    internal static class GameAccess
    {
        // ---------------- Keyboard ----------------

        internal static bool KeyDown(KeyCode key) { if (key == KeyCode.None) return false; try { return ZInput.GetKeyDown(key, false); } catch { return false; } }
        /// <summary>
        /// Same guards as KeyDown, but true on every frame the key stays down rather than only the
        /// first.
        /// </summary>
        internal static bool KeyHeld(KeyCode key) { if (key == KeyCode.None) return false; try { return ZInput.GetKey(key, false); } catch { return false; } }

        // Console open, chat open, a text or number box with the focus, or any game menu: our keys should not fire.
        internal static bool KeyboardBusy()
        {
            // Any exception from these checks lands in the empty catch and reports not busy, so a
            // UI object that does not exist yet cannot block the mod's keys.
            try
            {
                if (Console.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (TextInput.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
                if (Minimap.InTextInput()) return true; // naming a pin
                if (StoreGui.IsVisible()) return true;
            }
            catch { }
            return false;
        }

        // ---------------- Language ----------------

        private static bool _locResolved;
        /// <summary>
        /// Reflection handles for the localization type, filled by ResolveLocalization; any that
        /// are not found stay null, and every reader checks for that before use.
        /// </summary>
        private static PropertyInfo _locInstance;
        private static MethodInfo _locLocalize;
        private static MethodInfo _locSelected;
        /// <summary>
        /// The instance the cached delegate was bound to, so that a different localization instance
        /// gets a fresh delegate instead of calling into the old object.
        /// </summary>
        private static object _locObject;
        private static Func<string, string> _locCall;

        private static void ResolveLocalization()
        {
            // The flag is set before the lookup, so a failed lookup is never retried; Localize and
            // SelectedLanguage then keep returning their fallbacks.
            if (_locResolved) return;
            _locResolved = true;
            try
            {
                Type t = AccessTools.TypeByName("Localization");
                if (t == null) return;
                _locInstance = t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                // Only a public instance overload taking a single string is taken, which is also
                // the shape Func<string, string> needs for binding below.
                _locLocalize = t.GetMethod("Localize", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);
                _locSelected = t.GetMethod("GetSelectedLanguage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            }
            catch { }
        }

        // "$item_wood" -> "Wood" in the active language. Anything else comes back unchanged.
        internal static string Localize(string token)
        {
            // A token without '$' is plain text and skips reflection entirely; null becomes the
            // empty string.
            if (string.IsNullOrEmpty(token) || token.IndexOf('$') < 0) return token ?? "";
            ResolveLocalization();
            try
            {
                object inst = _locInstance != null ? _locInstance.GetValue(null, null) : null;
                if (inst == null || _locLocalize == null) return token;

                if (!ReferenceEquals(inst, _locObject))
                {
                    _locObject = inst;
                    // A bound delegate avoids MethodInfo.Invoke on every call; if binding fails,
                    // _locCall stays null and the slower Invoke path below is used.
                    try { _locCall = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), inst, _locLocalize); }
                    catch { _locCall = null; }
                }
                return _locCall != null ? _locCall(token) : (string)_locLocalize.Invoke(inst, new object[] { token });
            }
            catch { }
            // On any exception the token itself comes back, so callers always get a non-null
            // string for a non-null token.
            return token;
        }

        // ---------------- Naming ----------------

        private static readonly Regex CamelGap = new Regex(@"(?<=[a-z])(?=[A-Z])");
        private static readonly Regex DigitGap = new Regex(@"(?<=[A-Za-z])(?=[0-9])");
        private static readonly Regex Spaces = new Regex(@"\s+");

        // An unresolvable token comes back as "[$key]" (or as "$key" when there is no string bundle at all).
        internal static string Name(string token, string fallback)
        {
            // Worked example: a token the bundle lacks comes back as "[$key]", whose first
            // character is '[', so the fallback is returned; with a null fallback the raw token is
            // returned. A resolved "$item_wood" gives "Wood".
            if (string.IsNullOrEmpty(token)) return fallback ?? "";
            if (token.IndexOf('$') < 0) return token;
            string s = Localize(token);
            return string.IsNullOrEmpty(s) || s[0] == '[' || s[0] == '$' ? (fallback ?? token) : s;
        }

        // The caller decides what to do when the token cannot be resolved yet.
        internal static bool TryName(string token, out string name)
        {
            name = null;
            if (string.IsNullOrEmpty(token)) return false;
            // Plain text counts as already resolved.
            if (token.IndexOf('$') < 0) { name = token; return true; }
            string s = Localize(token);
            // An empty or bracketed result leaves name null and returns false.
            if (string.IsNullOrEmpty(s) || s[0] == '[' || s[0] == '$') return false;
            name = s;
            return true;
        }

        // The game's own language id, with the client's saved choice as the fallback.
        internal static string SelectedLanguage()
        {
            ResolveLocalization();
            try
            {
                object inst = _locInstance != null ? _locInstance.GetValue(null, null) : null;
                if (inst != null && _locSelected != null)
                {
                    // The 'as string' cast turns a non-string result into null, which then falls
                    // through to the saved preference.
                    string s = _locSelected.Invoke(inst, null) as string;
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            // Reads the client's saved "language" preference, defaulting to "English" when the key
            // is absent or PlayerPrefs throws.
            try { return PlayerPrefs.GetString("language", "English"); } catch { return "English"; }
        }

        // The fallback when no bundle knows the name: the token or the prefab with underscores turned into spaces, best effort.
        internal static string Humanize(string raw)
        {
            // Worked example: "iron_nails2" becomes "iron nails2", then DigitGap inserts a space
            // before the digit giving "iron nails 2", and capitalizing gives "Iron nails 2".
            // Likewise "SwordBronze" becomes "Sword Bronze" via CamelGap.
            if (string.IsNullOrEmpty(raw)) return "";
            string s = raw.Replace('_', ' ');
            s = CamelGap.Replace(s, " ");
            s = DigitGap.Replace(s, " ");
            s = Spaces.Replace(s, " ").Trim();
            // Only a leading lowercase letter is raised, so a leading '$' or digit is left as it
            // is.
            if (s.Length > 0 && char.IsLower(s[0])) s = char.ToUpperInvariant(s[0]) + s.Substring(1);
            return s;
        }

        // ---------------- Sprites ----------------

        internal static Sprite FirstIcon(ItemDrop.ItemData.SharedData shared)
        {
            // Returns the first icon, or null when the shared data or its icon array is missing or
            // empty.
            return shared != null && shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
        }

        internal static Sprite ItemIcon(string prefab)
        {
            try
            {
                // Any missing link (database, prefab, ItemDrop or item data) yields null rather
                // than an exception.
                if (ObjectDB.instance == null) return null;
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                return drop != null && drop.m_itemData != null ? FirstIcon(drop.m_itemData.m_shared) : null;
            }
            catch { return null; }
        }

        // ---------------- Names ----------------

        internal static string ItemName(string prefab)
        {
            try
            {
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                // Humanize(prefab) is passed as the fallback, so an unresolved item token still
                // yields a readable name; a null m_shared throws into the catch and ends the same
                // way.
                if (drop != null && drop.m_itemData != null) return Name(drop.m_itemData.m_shared.m_name, Humanize(prefab));
            }
            catch { }
            return Humanize(prefab);
        }

        internal static string PieceName(string prefab)
        {
            try
            {
                // Pieces are looked up in the network scene's prefab table rather than the item
                // database.
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Piece p = go != null ? go.GetComponent<Piece>() : null;
                if (p != null) return Name(p.m_name, Humanize(prefab));
            }
            catch { }
            return Humanize(prefab);
        }

        // The name of a key, cached per key.
        private static readonly Dictionary<int, string> KeyNames = new Dictionary<int, string>();
        /// <summary>
        /// Enum ToString builds a new string on each call; the cache hands back the same string for
        /// a key after its first use.
        /// </summary>
        internal static string KeyName(KeyCode key)
        {
            string s;
            if (!KeyNames.TryGetValue((int)key, out s)) KeyNames[(int)key] = s = key.ToString();
            return s;
        }

        // A message in the middle of the screen.
        internal static void Center(string text) { try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, false); } catch { } }
    }
}
