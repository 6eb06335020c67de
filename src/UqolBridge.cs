/*
 * Looks up the companion plugin in BepInEx's loaded-plugin list and takes its two bool ConfigEntry
 * objects from its config file; Resolve runs lazily from each public member. Once both entries are
 * found, it scans the companion's assembly for the wrapper objects holding them and for a static
 * change route with an edit-permission property. Reads prefer the wrapper's own bool field, fall
 * back to the entry's Value, and are cached for a quarter second. Set uses the change route when
 * present, and otherwise writes the entry directly, but only on a server.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace SteamAD
{
    // Optional link to the Ultimate QOL mod: reads and changes its two achievement options (AllowAchievements and
    // AchievementsEvenWithCheats) through reflection, without a reference at compile time. A failed resolution is
    // retried every two seconds until the local player exists, since the companion's plugin instance can appear after ours.
    internal static class UqolBridge
    {
        /// <summary>
        /// Must match the companion's config section exactly, since TryGetEntry looks entries up by
        /// section and key.
        /// </summary>
        private const string Section = "97 - Achievements";
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// DeclaredOnly makes GetFields return one type's fields at a time, which lets EntryField
        /// walk the base types itself and stop at the first level that has an entry field.
        /// </summary>
        private const BindingFlags Own = BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic;

        private static bool _resolved;
        private static float _nextScan;
        private static Assembly _asm;
        private static ConfigEntry<bool> _allowEntry, _anywayEntry;
        private static object _allowObj, _anywayObj;
        private static FieldInfo _allowValue, _anywayValue;
        private static MethodInfo _request;
        private static PropertyInfo _canEdit;
        private static readonly Dictionary<Type, FieldInfo> EntryFields = new Dictionary<Type, FieldInfo>();

        // ------------------------------------------------------------ resolution

        internal static bool Installed { get { Resolve(); return _asm != null; } }

        /// <summary>
        /// Both entries are required; Resolve clears a half-found pair, so this never reports true
        /// for just one.
        /// </summary>
        internal static bool HasAchievementOptions { get { Resolve(); return _allowEntry != null && _anywayEntry != null; } }

        private static void Resolve()
        {
            if (_resolved) return;
            // Throttles failed attempts: with no plugin found, another scan happens only two
            // seconds of unscaled time later.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 2f;

            PluginInfo info = null;
            // A plugin that is listed but has no instance yet counts as absent, so it is looked
            // for again.
            try { if (!Chainloader.PluginInfos.TryGetValue(Integration.UqolGuid, out info) || info == null || info.Instance == null) info = null; }
            catch { info = null; }
            if (info == null)
            {
                if (Player.m_localPlayer != null)
                {
                    _resolved = true; // the player is in the game: stop looking
                }
                return;
            }
            _asm = info.Instance.GetType().Assembly;
            try
            {
                ConfigFile cfg = info.Instance.Config;
                cfg.TryGetEntry(Section, "AllowAchievements", out _allowEntry);
                cfg.TryGetEntry(Section, "AchievementsEvenWithCheats", out _anywayEntry);
            }
            catch (Exception e) { Plugin.Warn("Ultimate QOL link (settings): " + e.Message); }
            // Both entries or none: a half-found pair is cleared, and the search stops for good
            // only once a local player exists.
            if (_allowEntry == null || _anywayEntry == null)
            {
                _allowEntry = null; _anywayEntry = null;
                if (Player.m_localPlayer != null) _resolved = true;
                return;
            }
            // _resolved is set before the scans, so an exception in FindObjects or FindRoute is
            // not retried. The entries alone still serve reading and the direct server write.
            _resolved = true;
            try { FindObjects(); } catch (Exception e) { Plugin.Warn("Ultimate QOL link (values): " + e.Message); }
            try { FindRoute(); } catch { _request = null; _canEdit = null; }
        }

        // The first instance field of a type (or of its base types) that holds a config entry; cached per type.
        private static FieldInfo EntryField(Type t)
        {
            FieldInfo f;
            // A type with no entry field is cached as null too, so each type is reflected over
            // once.
            if (EntryFields.TryGetValue(t, out f)) return f;
            f = null;
            // The f == null condition stops the walk at the first type level that declares an
            // entry field.
            for (Type b = t; b != null && b != typeof(object) && f == null; b = b.BaseType)
            {
                FieldInfo[] fs;
                try { fs = b.GetFields(Own); } catch { break; }
                for (int i = 0; i < fs.Length; i++) if (typeof(ConfigEntryBase).IsAssignableFrom(fs[i].FieldType)) { f = fs[i]; break; }
            }
            EntryFields[t] = f;
            return f;
        }

        private static Type[] TypesOf(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types ?? new Type[0]; }
            catch { return new Type[0]; }
        }

        private static bool CanHoldEntry(FieldInfo f)
        {
            Type ft = f.FieldType;
            // Constants, value types, arrays, open generics and strings cannot be wrapper objects,
            // so they are rejected before the costlier EntryField walk.
            if (f.IsLiteral || ft.IsValueType || ft.IsArray || ft.ContainsGenericParameters || ft == typeof(string)) return false;
            return EntryField(ft) != null;
        }

        // Looks for classes with at least 20 own static fields whose objects wrap a config entry, and takes the objects
        // that wrap our two entries, together with their bool value field.
        private static void FindObjects()
        {
            Type[] types = TypesOf(_asm);
            // The scan stops as soon as both wrapper objects are found.
            for (int i = 0; i < types.Length && (_allowObj == null || _anywayObj == null); i++)
            {
                Type t = types[i];
                if (t == null || t.ContainsGenericParameters) continue;
                FieldInfo[] fs;
                try { fs = t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); } catch { continue; }
                int entries = 0;
                for (int j = 0; j < fs.Length; j++) if (CanHoldEntry(fs[j])) entries++;
                if (entries < 20) continue; // not a 'manager' class
                for (int j = 0; j < fs.Length; j++)
                {
                    FieldInfo f = fs[j];
                    if (!CanHoldEntry(f)) continue;
                    object obj;
                    try { obj = f.GetValue(null); } catch { continue; }
                    if (obj == null) continue;
                    FieldInfo ef = EntryField(obj.GetType());
                    object entry;
                    try { entry = ef != null ? ef.GetValue(obj) : null; } catch { continue; }
                    if (entry == null) continue;
                    // Matching is by reference: a wrapper counts only if its entry field holds the
                    // very ConfigEntry object the config file returned.
                    if (ReferenceEquals(entry, _allowEntry)) { _allowObj = obj; _allowValue = BoolField(obj.GetType()); }
                    else if (ReferenceEquals(entry, _anywayEntry)) { _anywayObj = obj; _anywayValue = BoolField(obj.GetType()); }
                }
            }
        }

        private static FieldInfo BoolField(Type t)
        {
            FieldInfo found = null;
            FieldInfo[] fs = t.GetFields(Own);
            for (int i = 0; i < fs.Length; i++)
            {
                // Example: a wrapper type with one non-static bool field yields that field; with
                // two it yields null, and ReadOne then reads the entry's Value instead.
                if (fs[i].FieldType == typeof(bool) && !fs[i].IsStatic)
                {
                    if (found != null) return null; // unsure which one is the value
                    found = fs[i];
                }
            }
            return found;
        }

        // The companion's own change route (ConfigSync.RequestChange and ConfigSync.LocalCanEdit); only kept when both
        // are found with the expected types.
        private static void FindRoute()
        {
            Type settingType = _asm.GetType("UltimateQOL.Setting", false);
            Type syncType = _asm.GetType("UltimateQOL.ConfigSync", false);
            // _allowObj must be an instance of the Setting type, because RequestChange takes that
            // type as its first argument.
            if (settingType == null || syncType == null || _allowObj == null || !settingType.IsInstanceOfType(_allowObj)) return;

            _canEdit = syncType.GetProperty("LocalCanEdit", Any);
            _request = syncType.GetMethod("RequestChange", Any, null, new Type[] { settingType, typeof(object) }, null);
            // Both members are dropped unless the property is a bool and RequestChange returns an
            // int, since CanEdit and Set cast the results to those types.
            if (_canEdit == null || _request == null || _canEdit.PropertyType != typeof(bool) || _request.ReturnType != typeof(int)) { _canEdit = null; _request = null; }
        }

        // ------------------------------------------------------------ state (read at most every quarter second)

        private static float _readAt = -1f;
        private static bool _allowCache, _anywayCache;

        private static bool ReadOne(object obj, FieldInfo value, ConfigEntry<bool> entry)
        {
            // A failed read of the wrapper's field falls through to the ConfigEntry's own Value;
            // with no entry the result is false.
            if (obj != null && value != null) { try { return (bool)value.GetValue(obj); } catch { } }
            return entry != null && entry.Value;
        }

        private static void Read()
        {
            float now = Time.unscaledTime;
            // The read is skipped when the last one is under 0.25 s old: a read at 10.0 serves
            // calls at 10.2 from the cache, and a call at 10.3 reads again. The check now >=
            // _readAt forces a read when the clock reads lower than the stored time, and -1 from
            // Set always forces one.
            if (_readAt >= 0f && now - _readAt < 0.25f && now >= _readAt) return;
            _readAt = now;
            _allowCache = ReadOne(_allowObj, _allowValue, _allowEntry);
            _anywayCache = ReadOne(_anywayObj, _anywayValue, _anywayEntry);
        }

        // False when the companion's options are not there.
        internal static bool Allowed { get { Resolve(); if (!HasAchievementOptions) return false; Read(); return _allowCache; } }

        internal static bool Anyway { get { Resolve(); if (!HasAchievementOptions) return false; Read(); return _anywayCache; } }

        internal static bool CanEdit
        {
            get
            {
                Resolve();
                if (!HasAchievementOptions) return false;
                // The companion's own permission answer comes first; without it, or when it
                // throws, only the server counts as able to edit.
                if (_canEdit != null) { try { return (bool)_canEdit.GetValue(null, null); } catch { } }
                ZNet net = ZNet.instance;
                return net != null && net.IsServer();
            }
        }

        // Asks the companion for the change, or sets the entry directly on the server.
        // Returns the companion's answer, 0 after a direct set, or -1 when nothing was done.
        internal static int Set(bool anyway, bool value)
        {
            Resolve();
            ConfigEntry<bool> e = anyway ? _anywayEntry : _allowEntry;
            if (e == null) return -1;
            _readAt = -1f; // re-read afterwards
            object obj = anyway ? _anywayObj : _allowObj;
            // The change route is tried first and its int answer is returned as it is; a non-int
            // result or an exception falls through to the direct write.
            if (_request != null && obj != null)
            {
                try { object o = _request.Invoke(null, new object[] { obj, value }); if (o is int) return (int)o; }
                catch (Exception ex) { Plugin.Warn("Ultimate QOL option change failed: " + ex.Message); }
            }
            ZNet net = ZNet.instance;
            // Without the route, a client changes nothing and gets -1; only a server writes the
            // entry directly.
            if (net == null || !net.IsServer()) return -1;
            try { e.Value = value; return 0; }
            catch (Exception ex) { Plugin.Warn("Ultimate QOL option change failed: " + ex.Message); return -1; }
        }
    }
}
