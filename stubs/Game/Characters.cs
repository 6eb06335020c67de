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
    public float m_health = 100f;
    public string m_defeatSetGlobalKey = "";   // a boss's world key, set when it dies

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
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

    // A hit lands (the player is the only attacker here): each kind of damage it carries counts after this creature's modifier for that
    // kind; with no health left the creature dies.
    public void Damage(HitData hit)
    {
        if (m_dead)
        {
            return;
        }
        Game.instance.GetPlayerProfile().Stats.Inc(PlayerStatType.EnemyHits, 1f);
        foreach (HitData.DamageType t in System.Enum.GetValues(typeof(HitData.DamageType)))
        {
            m_health -= hit.m_damage.Get(t) * HitData.Factor(m_damageModifiers.GetModifier(t));
        }
        if (m_health <= 0f)
        {
            OnDeath();
        }
    }

    // The creature dies: a boss sets its world key, the kill counts in the player's statistics (the
    // player is the only killer here), its drops fall where it stood and it leaves the world.
    protected void OnDeath()
    {
        m_dead = true;
        if (m_defeatSetGlobalKey.Length > 0)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        PlayerProfile.PlayerStats stats = Game.instance.GetPlayerProfile().Stats;
        stats.Inc(PlayerStatType.EnemyKills, 1f);
        if (m_boss)
        {
            stats.Inc(PlayerStatType.BossKills, 1f);
        }
        stats.Inc(stats.m_enemyStats[0], Utils.GetPrefabName(gameObject));
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.OnDeath();
        }
        SmallWorld.Despawn(gameObject);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Picks an item up from the ground: it goes into the inventory (a player learns it and counts
    // the pickup) and leaves the world.
    public bool Pickup(GameObject go)
    {
        ItemDrop.ItemData data = go.GetComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData item = m_inventory.AddItem(data.m_dropPrefab, data.m_stack, data.m_quality);
        Player player = this as Player;
        if (player != null)
        {
            player.AddKnownItem(item);
            PlayerProfile.PlayerStats stats = Game.instance.GetPlayerProfile().Stats;
            stats.Inc(PlayerStatType.ItemsPickedUp, 1f);
            stats.Inc(stats.m_itemPickupStats, data.m_dropPrefab.name);
        }
        SmallWorld.Despawn(go);
        return true;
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
    public string m_guardianPower = "";        // the forsaken power chosen, e.g. "GP_Eikthyr"

    // The texts read, kept by RuneStone.Interact (the field stays private like the game's).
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

    // Each frame the game notes the biome the local player stands in.
    private void Update()
    {
        if (this == m_localPlayer)
        {
            AddKnownBiome(GetCurrentBiome());
        }
    }

    public void AddKnownBiome(Heightmap.Biome biome)
    {
        m_knownBiome.Add(biome);
    }

    // An item comes into the inventory: the player knows it from then on, and a trophy joins the
    // trophies.
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        m_knownMaterial.Add(item.m_shared.m_name);
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
        {
            m_trophies.Add(item.m_dropPrefab.name);
        }
        // A recipe is learned once all its materials are known.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_item != null && KnowsAll(recipe.m_resources))
            {
                AddKnownRecipe(recipe);
            }
        }
        // So is a piece that a carried tool builds; the known recipes hold its name too.
        foreach (ItemDrop.ItemData tool in m_inventory.m_inventory)
        {
            if (tool.m_shared.m_buildPieces == null)
            {
                continue;
            }
            foreach (GameObject go in tool.m_shared.m_buildPieces.m_pieces)
            {
                Piece piece = go.GetComponent<Piece>();
                if (KnowsAll(piece.m_resources))
                {
                    m_knownRecipes.Add(piece.m_name);
                }
            }
        }
    }

    private bool KnowsAll(Piece.Requirement[] resources)
    {
        return System.Array.TrueForAll(resources, r => m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    // Eats one of a carried food: it leaves the inventory and counts in the statistics.
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
        {
            m_inventory.m_inventory.Remove(item);
        }
        PlayerProfile.PlayerStats stats = Game.instance.GetPlayerProfile().Stats;
        stats.Inc(PlayerStatType.FoodEaten, 1f);
        stats.Inc(stats.m_foodEatenStats, item.m_dropPrefab.name);
        return true;
    }

    // Places a building piece 3 m ahead: it stands in the world as the player's and counts in the
    // statistics.
    public void PlacePiece(Piece piece)
    {
        SmallWorld.Spawn(piece.name, transform.position + new Vector3(0f, 0f, 3f)).GetComponent<Piece>().m_creator = m_playerID;
        PlayerProfile.PlayerStats stats = Game.instance.GetPlayerProfile().Stats;
        stats.Inc(PlayerStatType.Builds, 1f);
        stats.Inc(stats.m_piecesPlacedStats, piece.name);
    }

    public void StartShipControl(Ship ship)
    {
        m_controlledShip = ship;
    }

    public void StopShipControl()
    {
        m_controlledShip = null;
    }

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
    }

    // Uses the forsaken power: it counts in the statistics, overall and as its own ("GP_Eikthyr"
    // as UsePowerEikthyr).
    public bool ActivateGuardianPower()
    {
        PlayerStatType stat;
        if (!System.Enum.TryParse("UsePower" + m_guardianPower.Replace("GP_", ""), out stat))
        {
            return false;
        }
        PlayerProfile.PlayerStats stats = Game.instance.GetPlayerProfile().Stats;
        stats.Inc(PlayerStatType.UseGuardianPower, 1f);
        stats.Inc(stat, 1f);
        return true;
    }

    // Writes the character into its save: one "key<TAB>value" line per custom data entry, then a
    // line starting with a tab for each thing the player knows and each carried item.
    public void Save(System.Text.StringBuilder pkg)
    {
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Append(SmallWorld.Escape(kv.Key)).Append('\t').Append(SmallWorld.Escape(kv.Value)).Append('\n');
        }
        foreach (Heightmap.Biome b in m_knownBiome)
        {
            SmallWorld.Record(pkg, "m_knownBiome", b);
        }
        foreach (string s in m_knownMaterial)
        {
            SmallWorld.Record(pkg, "m_knownMaterial", s);
        }
        foreach (string s in m_knownRecipes)
        {
            SmallWorld.Record(pkg, "m_knownRecipes", s);
        }
        foreach (string s in m_trophies)
        {
            SmallWorld.Record(pkg, "m_trophies", s);
        }
        foreach (ItemDrop.ItemData d in m_inventory.m_inventory)
        {
            SmallWorld.Record(pkg, "m_inventory", d.m_dropPrefab.name, d.m_stack, d.m_quality);
        }
    }

    // Reads one such line back ("", field, values); lines of the profile's part are left alone.
    public void Load(string[] line)
    {
        switch (line[1])
        {
            case "m_knownBiome": m_knownBiome.Add(System.Enum.Parse<Heightmap.Biome>(line[2])); break;
            case "m_knownMaterial": m_knownMaterial.Add(line[2]); break;
            case "m_knownRecipes": m_knownRecipes.Add(line[2]); break;
            case "m_trophies": m_trophies.Add(line[2]); break;
            case "m_inventory": m_inventory.AddItem(ObjectDB.instance.GetItemPrefab(line[2]), int.Parse(line[3]), int.Parse(line[4])); break;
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

        // The amount of one kind of damage (m_blunt ... m_spirit, named like the kind).
        public float Get(DamageType type)
        {
            return (float)typeof(DamageTypes).GetField("m_" + type.ToString().ToLowerInvariant()).GetValue(this);
        }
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

    // How much of a kind of damage a modifier lets through.
    public static float Factor(DamageModifier m)
    {
        switch (m)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }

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
    }

    public List<Drop> m_drops = new List<Drop>();

    // The creature died: one of every drop falls where it stood (the stand-in rolls no amounts or chances).
    public void OnDeath()
    {
        foreach (Drop d in m_drops)
        {
            SmallWorld.Spawn(d.m_prefab.name, transform.position);
        }
    }
}

// A tameable creature; a non-null m_saddleItem means it can be ridden.
public class Tameable : MonoBehaviour
{
    public ItemDrop m_saddleItem;

    // The creature becomes the player's.
    public void Tame()
    {
        GetComponent<Character>().m_tamed = true;
    }
}

// A creature that breeds once tamed.
public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;

    // The tamed creature gives birth: its offspring, tamed too, appears beside it.
    public void Procreate()
    {
        SmallWorld.Spawn(Utils.GetPrefabName(m_offspring), transform.position + new Vector3(1f, 0f, 0f)).GetComponent<Character>().m_tamed = true;
    }
}

// The saddle of a tamed mount: using it puts the user on the creature's back.
public class Sadle : MonoBehaviour
{
    public Character m_character;
    public Humanoid m_rider;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_rider != null || !m_character.IsTamed())
        {
            return false;
        }
        m_rider = character;
        return true;
    }
}

public class Trader : MonoBehaviour
{
    public string m_name = "";                 // $ token, e.g. "$npc_haldor"

    // The game readies the trader's animation and talk here; the stand-in has none of them.
    private void Start()
    {
    }

    // Talking to the trader opens the store.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        StoreGui.s_visible = !hold;
        return !hold;
    }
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

    // The local player steps aboard or off (the game's trigger around the deck).
    public void OnTriggerEnter(Player player)
    {
        if (player == Player.m_localPlayer)
        {
            s_localShip = this;
        }
    }

    public void OnTriggerExit(Player player)
    {
        if (player == Player.m_localPlayer && s_localShip == this)
        {
            s_localShip = null;
        }
    }
}
