// Stand-in for the game's classes (the game assembly is not available here), written from the
// plugin's callers: the world's singletons, biomes, locations, events, spawn systems and profile.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    // The game's biome bits; the plugin hard-codes 639 (All & ~Ocean) and keys cards by name.
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    // Width of one biome band along x (see FindBiome).
    public const float BandWidth = 100f;

    // The land bands from west to east; the first band is centred on x = 0 (the spawn point).
    public static readonly Biome[] Bands =
    {
        Biome.Meadows,
        Biome.BlackForest,
        Biome.Swamp,
        Biome.Mountain,
        Biome.Plains,
        Biome.Mistlands,
        Biome.AshLands,
        Biome.DeepNorth
    };

    // The stand-in world has no terrain: the x axis is cut into bands of BandWidth metres, the
    // first one from x = -50 to 50 (Meadows), then BlackForest 50..150, Swamp 150..250,
    // Mountain 250..350, Plains 350..450, Mistlands 450..550, AshLands 550..650, DeepNorth
    // 650..750; everything west of -50 or east of 750 is Ocean. z and y do not matter.
    public static Biome FindBiome(Vector3 point)
    {
        float offset = point.x + BandWidth / 2f;
        if (offset < 0f)
        {
            return Biome.Ocean;
        }
        int band = (int)(offset / BandWidth);
        return band < Bands.Length ? Bands[band] : Biome.Ocean;
    }

    // The map colour of each biome in the stand-in world.
    public static Color32 GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Meadows: return Rgb(110, 160, 60);
            case Biome.BlackForest: return Rgb(50, 75, 40);
            case Biome.Swamp: return Rgb(100, 80, 60);
            case Biome.Mountain: return Rgb(220, 220, 230);
            case Biome.Plains: return Rgb(200, 180, 80);
            case Biome.Mistlands: return Rgb(90, 90, 110);
            case Biome.AshLands: return Rgb(170, 60, 40);
            case Biome.DeepNorth: return Rgb(200, 230, 255);
            case Biome.Ocean: return Rgb(40, 80, 160);
            default: return Rgb(0, 0, 0);
        }
    }

    private static Color32 Rgb(byte r, byte g, byte b)
    {
        Color32 c = default(Color32);
        c.r = r;
        c.g = g;
        c.b = b;
        c.a = 255;
        return c;
    }
}

public class ZoneSystem : MonoBehaviour
{
    // A kind of location the world generator places (the definition, not a placed instance).
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public GameObject m_prefab;            // the location prefab (with its Location component)
    }

    public static ZoneSystem instance { get; set; }

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public HashSet<string> m_globalKeys = new HashSet<string>();

    // Wakes with the game's locations in place (loaded with the scene) and registers itself.
    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name);
    }

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name);
    }
}

public class Location : MonoBehaviour
{
    // Every placed location; read by the plugin by name.
    internal static List<Location> s_allLocations = new List<Location>();

    public string m_discoverLabel = "";        // $ token shown when found (may be empty)
    public float m_exteriorRadius = 20f;

    public static void Register(Location l)
    {
        if (!s_allLocations.Contains(l))
        {
            s_allLocations.Add(l);
        }
    }
}

// A boss altar's bowl: the offering summons m_bossPrefab.
public class OfferingBowl : MonoBehaviour
{
    public string m_name = "";
    public GameObject m_bossPrefab;

    // The offering is made: the boss appears at the point.
    public bool SpawnBoss(Vector3 spawnPoint)
    {
        if (m_bossPrefab == null)
        {
            return false;
        }
        SmallWorld.Spawn(m_bossPrefab.name, spawnPoint);
        return true;
    }
}

// A runestone that marks locations (a boss altar) on the map when read.
public class Vegvisir : MonoBehaviour
{
    public class VegvisirLocation
    {
        public string m_locationName = "";
    }

    public string m_name = "";
    public List<VegvisirLocation> m_locations = new List<VegvisirLocation>();

    // Reading it shows on the map where the closest location of each name it tells of lies.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        foreach (VegvisirLocation vl in m_locations)
        {
            Location best = null;
            foreach (Location l in Location.s_allLocations)
            {
                if (Utils.GetPrefabName(l.gameObject) == vl.m_locationName && (best == null
                    || (l.transform.position - transform.position).sqrMagnitude < (best.transform.position - transform.position).sqrMagnitude))
                {
                    best = l;
                }
            }
            if (best != null)
            {
                Minimap.instance.ShowPointOnMap(best.transform.position);
            }
        }
        return true;
    }
}

public class RandomEvent
{
    public string m_name = "";                 // event id, e.g. "army_eikthyr"
    public bool m_enabled = true;
    public bool m_devDisabled;
    public Heightmap.Biome m_biome;
    public string m_startMessage = "";         // $ token
    public string m_endMessage = "";           // $ token
    public float m_eventRange;
    public Vector3 m_pos;                      // where it runs (while active)
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance { get; set; }

    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;          // the running event, null when none

    // Wakes with the game's events in place and registers itself.
    private void Awake()
    {
        instance = this;
    }

    public RandomEvent GetCurrentRandomEvent()
    {
        return m_randomEvent;
    }

    // Starts the named event at pos (host helper); returns null when the world has no such event.
    public RandomEvent StartEvent(string name, Vector3 pos)
    {
        for (int i = 0; i < m_events.Count; i++)
        {
            if (m_events[i] != null && m_events[i].m_name == name)
            {
                m_randomEvent = m_events[i];
                m_randomEvent.m_pos = pos;
                return m_randomEvent;
            }
        }
        return null;
    }

    public void StopEvent()
    {
        m_randomEvent = null;
    }
}

// What spawns where: the world's spawn lists; the plugin reads them by name.
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    internal static List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public static void Register(SpawnSystem s)
    {
        if (!m_instances.Contains(s))
        {
            m_instances.Add(s);
        }
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; set; }

    public long m_worldUID;
    public string m_worldName = "";
    public bool m_isServer = true;
    public bool m_isAdmin;           // a client the server lists as an admin

    public long GetWorldUID()
    {
        return m_worldUID;
    }

    public string GetWorldName()
    {
        return m_worldName;
    }

    public bool IsServer()
    {
        return m_isServer;
    }
}

// Every networked prefab by name (creatures, pieces, pickables ...).
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    // Wakes with the game's prefabs in place and registers itself.
    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        for (int i = 0; i < m_prefabs.Count; i++)
        {
            if (m_prefabs[i] != null && m_prefabs[i].name == name)
            {
                return m_prefabs[i];
            }
        }
        return null;
    }
}

// Every item prefab and recipe.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // Wakes with the game's items and recipes in place and registers itself.
    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        for (int i = 0; i < m_items.Count; i++)
        {
            if (m_items[i] != null && m_items[i].name == name)
            {
                return m_items[i];
            }
        }
        return null;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; set; }

    public PlayerProfile m_playerProfile;

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    // Saves the character to its file (SmallWorld.SaveCharacter: the player's own part, then the
    // profile's).
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        SmallWorld.SaveCharacter();
    }
}

// The character's statistics, written into its save.
public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        // Kills per creature, one table per kind of kill count (the plugin takes the largest).
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();

        // Adds to a general statistic (host helper); the game then checks its achievements.
        public void Inc(PlayerStatType type, float amount)
        {
            float v;
            m_stats.TryGetValue(type, out v);
            m_stats[type] = v + amount;
            Achievements.Check(this);
        }

        // Counts one more in a table of the statistics (kills, crafts ... by prefab name).
        public void Inc(Dictionary<string, float> table, string name)
        {
            float v;
            table.TryGetValue(name, out v);
            table[name] = v + 1f;
            Achievements.Check(this);
        }
    }

    public PlayerStats[] m_playerStats = { new PlayerStats() };

    // The profile's main statistics block (host helper).
    public PlayerStats Stats => m_playerStats[0];

    // Writes the statistics into the character's save: a line starting with a tab for each,
    // named by its table (the general ones under m_stats, kills under m_enemyStats).
    public void Save(System.Text.StringBuilder pkg)
    {
        foreach (KeyValuePair<PlayerStatType, float> kv in Stats.m_stats)
        {
            SmallWorld.Record(pkg, "m_stats", kv.Key, kv.Value);
        }
        foreach (KeyValuePair<string, float> kv in Stats.m_enemyStats[0])
        {
            SmallWorld.Record(pkg, "m_enemyStats", kv.Key, kv.Value);
        }
        foreach (System.Reflection.FieldInfo f in typeof(PlayerStats).GetFields())
        {
            if (f.GetValue(Stats) is Dictionary<string, float> table)
            {
                foreach (KeyValuePair<string, float> kv in table)
                {
                    SmallWorld.Record(pkg, f.Name, kv.Key, kv.Value);
                }
            }
        }
        // An unlocked achievement stays unlocked.
        foreach (Achievement a in Achievements.All)
        {
            if (a.m_unlocked)
            {
                SmallWorld.Record(pkg, "m_achievements", a.m_id);
            }
        }
    }

    // Reads one such line back ("", table, name, value); the player's lines are left alone.
    public void Load(string[] line)
    {
        System.Reflection.FieldInfo f = typeof(PlayerStats).GetField(line[1]);
        Dictionary<string, float> table = line[1] == "m_enemyStats" ? Stats.m_enemyStats[0] : f != null ? f.GetValue(Stats) as Dictionary<string, float> : null;
        float v = line.Length > 3 ? float.Parse(line[3], System.Globalization.CultureInfo.InvariantCulture) : 0f;
        if (line[1] == "m_stats")
        {
            Stats.m_stats[System.Enum.Parse<PlayerStatType>(line[2])] = v;
        }
        else if (table != null)
        {
            table[line[2]] = v;
        }
        else if (line[1] == "m_achievements")
        {
            Achievements.All.ForEach(a => a.m_unlocked |= a.m_id == line[2]);
        }
    }
}

public static class Utils
{
    // An instance's name without the "(Clone)" the engine appends to instantiated prefabs.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

public static class StringExtensionMethods
{
    // A string hash that is the same in every process and run (string.GetHashCode is not): used
    // as a key for synced values. 32-bit FNV-1a over the UTF-16 code units.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            for (int i = 0; i < str.Length; i++)
            {
                hash ^= str[i];
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
