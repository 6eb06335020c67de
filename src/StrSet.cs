/*
 * Holds a set of strings persisted as one ';'-joined value under Key in a string dictionary. Add
 * and Remove clean their input and mark the set Dirty only on a real change. Save writes only
 * while Dirty, and Load replaces the contents and clears Dirty, so Save after Load writes nothing
 * until the next change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SteamAD
{
    // A set of strings saved as one ';'-joined value. Empty strings are skipped, and a ';' inside a string becomes ','.
    internal sealed class StrSet
    {
        internal readonly string Key;
        internal readonly HashSet<string> Set = new HashSet<string>(StringComparer.Ordinal);
        internal bool Dirty;

        // bumped on every real change, load included
        internal static int Changes;

        internal StrSet(string key) { Key = key; }

        private static string Clean(string s)
        {
            return s.IndexOf(';') >= 0 ? s.Replace(';', ',') : s;
        }

        internal int Count { get { return Set.Count; } }

        internal bool Contains(string s) { return !string.IsNullOrEmpty(s) && Set.Contains(Clean(s)); }

        internal bool Add(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            bool added = Set.Add(Clean(s));
            // Changes is static and shared by every StrSet, so a reader can compare it with a
            // remembered value to notice a change in any set.
            if (added) { Dirty = true; Changes++; }
            return added;
        }

        internal bool Remove(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            bool removed = Set.Remove(Clean(s));
            if (removed) { Dirty = true; Changes++; }
            return removed;
        }

        internal void Load(Dictionary<string, string> data)
        {
            Set.Clear();
            Dirty = false;
            Changes++;
            if (data == null) return;
            string s; if (!data.TryGetValue(Key, out s) || string.IsNullOrEmpty(s)) return;
            string[] parts = s.Split(';');
            // Stored parts were cleaned on Add, so they are taken as they are; the length check
            // drops the empty parts that "a;;b" or a trailing ';' leave.
            for (int i = 0; i < parts.Length; i++) if (parts[i].Length > 0) Set.Add(parts[i]);
        }

        internal void Save(Dictionary<string, string> data)
        {
            // A clean set leaves the dictionary untouched, including any stale value already
            // stored under Key.
            if (!Dirty || data == null) return;
            Dirty = false;
            // HashSet order is not defined, so the saved order can differ from the order of
            // adding.
            data[Key] = string.Join(";", Set);
        }
    }
}
