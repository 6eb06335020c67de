/*
 * Records the names of items, network prefabs, locations and random events that exist when each
 * Capture method runs, and later answers whether a name is absent from that record. Each Capture
 * method skips null sources and null entries and only adds names, so running it again merges
 * rather than replaces. The Mod checks read these sets and answer false until their set holds
 * something.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SteamAD
{
    // Everything in the game right now, so anything missing later is a mod's.
    internal static class Baseline
    {
        /// <summary>
        /// Ordinal comparison, so a name matches only with exactly the same characters and case.
        /// </summary>
        internal static readonly HashSet<string> Items = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly HashSet<string> Prefabs = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly HashSet<string> Locations = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly HashSet<string> Events = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Adds each non-null item's object name; a name already present is ignored by the set.
        /// </summary>
        internal static void CaptureItems(ObjectDB db)
        {
            if (db == null || db.m_items == null) return;
            for (int i = 0; i < db.m_items.Count; i++)
                if (db.m_items[i] != null) Items.Add(db.m_items[i].name);
        }

        internal static void CapturePrefabs(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null) return;
            for (int i = 0; i < scene.m_prefabs.Count; i++)
                if (scene.m_prefabs[i] != null) Prefabs.Add(scene.m_prefabs[i].name);
        }

        /// <summary>
        /// Locations are recorded by their prefab name field, not by an object name.
        /// </summary>
        internal static void CaptureLocations(ZoneSystem zone)
        {
            if (zone == null || zone.m_locations == null) return;
            for (int i = 0; i < zone.m_locations.Count; i++)
                if (zone.m_locations[i] != null) Locations.Add(zone.m_locations[i].m_prefabName);
        }

        /// <summary>
        /// Events are recorded by their event name field.
        /// </summary>
        internal static void CaptureEvents(RandEventSystem system)
        {
            if (system == null || system.m_events == null) return;
            for (int i = 0; i < system.m_events.Count; i++)
                if (system.m_events[i] != null) Events.Add(system.m_events[i].m_name);
        }

        // Without the captured sets, everything counts as belonging to the game.
        internal static bool ModItem(string prefab) { return Items.Count > 0 && !Items.Contains(prefab); }
        /// <summary>
        /// Same rule as ModItem: while Prefabs is empty, every name answers false.
        /// </summary>
        internal static bool ModPrefab(string prefab) { return Prefabs.Count > 0 && !Prefabs.Contains(prefab); }
        internal static bool ModLocation(string prefab) { return Locations.Count > 0 && !Locations.Contains(prefab); }
        internal static bool ModEvent(string name) { return Events.Count > 0 && !Events.Contains(name); }
    }
}
