// Stand-in for the game's classes (the game assembly is not available here), written from the
// plugin's callers: characters, the player, hits, skills and the creature components.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    // Every live character, in spawn order; prefabs are not in it (SmallWorld.Spawn adds).
    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";                 // $ token, e.g. "$enemy_boar"
    public Faction m_faction;
    public bool m_boss;
    public HitData.DamageModifiers m_damageModifiers;

    // Live state a host can set.
    public int m_level = 1;                    // star level + 1
    public bool m_tamed;
    public bool m_dead;

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public virtual Skills GetSkills()
    {
        return null;
    }

    // Only the player shows messages; other characters ignore them.
    public virtual void Message(MessageHud.MessageType type, string msg)
    {
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class Player : Humanoid
{
    // The player of this client; null while not in a world.
    public static Player m_localPlayer;

    public long m_playerID;
    public string m_playerName = "";

    // The mod's save store: written into the character save by the game.
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    // What the player knows. Private in the game; the plugin reads them by name.
    private HashSet<string> m_trophies = new HashSet<string>();           // trophy item prefab names
    private HashSet<string> m_knownMaterial = new HashSet<string>();      // item name tokens
    private HashSet<string> m_knownRecipes = new HashSet<string>();       // recipe/piece name tokens
    private HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    private Dictionary<string, string> m_knownTexts = new Dictionary<string, string>(); // title token -> text token

    public Skills m_skills = new Skills();
    public Ship m_controlledShip;              // the ship this player steers, if any

    // Accessors for hosts and tests (the fields stay private like the game's).
    public HashSet<string> Trophies => m_trophies;
    public HashSet<string> KnownMaterial => m_knownMaterial;
    public HashSet<string> KnownRecipes => m_knownRecipes;
    public HashSet<Heightmap.Biome> KnownBiomes => m_knownBiome;
    public Dictionary<string, string> KnownTexts => m_knownTexts;

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        return Heightmap.FindBiome(transform.position);
    }

    public List<KeyValuePair<string, string>> GetKnownTexts()
    {
        return new List<KeyValuePair<string, string>>(m_knownTexts);
    }

    public override Skills GetSkills()
    {
        return m_skills;
    }

    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }
}

public class HitData
{
    public enum DamageType
    {
        Blunt,
        Slash,
        Pierce,
        Chop,
        Pickaxe,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit
    }

    // Normal must be the default so an unset modifier reads as Normal.
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }
    }

    public DamageTypes m_damage;
    public Character m_attacker;

    public Character GetAttacker()
    {
        return m_attacker;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows,
        Jump,
        Sneak,
        Run,
        Swim,
        Fishing,
        Cooking,
        Farming,
        Crafting,
        Ride,
        All
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;

        public Skill(SkillDef info)
        {
            m_info = info;
        }
    }

    // Skills the player has any level in, in the order they were first raised.
    public readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }

    // The skill of that type, created at level 0 when the player has none yet.
    public Skill GetSkill(SkillType type)
    {
        Skill skill;
        if (!m_skillData.TryGetValue(type, out skill))
        {
            skill = new Skill(new SkillDef { m_skill = type });
            m_skillData[type] = skill;
        }
        return skill;
    }
}

// The creature's drop table; the plugin reads m_drops and each drop's m_prefab by name.
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
}

// A tameable creature; a non-null m_saddleItem means it can be ridden.
public class Tameable : MonoBehaviour
{
    public ItemDrop m_saddleItem;
}

// A creature that breeds once tamed.
public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
}

public class Trader : MonoBehaviour
{
    public string m_name = "";                 // $ token, e.g. "$npc_haldor"
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    // Puts a stack of the item prefab into the inventory (no grid, no stacking rules).
    public ItemDrop.ItemData AddItem(GameObject prefab, int stack, int quality)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null)
        {
            return null;
        }
        ItemDrop.ItemData data = new ItemDrop.ItemData
        {
            m_shared = drop.m_itemData.m_shared,
            m_stack = stack,
            m_quality = quality,
            m_dropPrefab = prefab
        };
        m_inventory.Add(data);
        return data;
    }
}

// The network view of an object; a creature's world data (ZDO) hangs off it.
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

// An object's synced world data: named values keyed by their stable hash.
public class ZDO
{
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetInt(int hash, int defaultValue)
    {
        int v;
        return m_ints.TryGetValue(hash, out v) ? v : defaultValue;
    }

    public void Set(int hash, int value)
    {
        m_ints[hash] = value;
    }
}

public class Ship : MonoBehaviour
{
    // The ship the local player is aboard, if any (the host sets it).
    public static Ship s_localShip;

    public static Ship GetLocalShip()
    {
        return s_localShip;
    }
}
