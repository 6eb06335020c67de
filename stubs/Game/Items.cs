// Stand-in for the game's classes (the game assembly is not available here), written from the
// plugin's callers: items, recipes, building pieces, stations, containers and pickables.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        // Switch labels in the plugin: every member needs its own value.
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        // What every item of one kind shares (name, type, icons, food values ...).
        public class SharedData
        {
            public string m_name = "";             // $ token, e.g. "$item_wood"
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 1;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;       // the build menu of a tool (hammer)
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;            // the item prefab this stack drops as
    }

    public ItemData m_itemData = new ItemData();
}

// A buff or effect; the plugin only checks whether an item has one.
public class StatusEffect
{
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Feasts,
        Food,
        Meads
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    // Every placed piece in the world; prefabs are not in it (SmallWorld.Spawn adds).
    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";                 // $ token, e.g. "$piece_workbench"
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_repairPiece;
    public bool m_removePiece;
    public Requirement[] m_resources = new Requirement[0];

    public long m_creator;                     // player id of the builder, 0 for world pieces

    public long GetCreator()
    {
        return m_creator;
    }

    // Fills the caller's list with the placed pieces within radius of p (horizontal and vertical).
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        for (int i = 0; i < s_allPieces.Count; i++)
        {
            Piece piece = s_allPieces[i];
            if (piece == null)
            {
                continue;
            }
            Vector3 d = piece.transform.position - p;
            if (d.sqrMagnitude <= radius * radius)
            {
                pieces.Add(piece);
            }
        }
    }
}

// A tool's build menu.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    // Every placed station in the world; prefabs are not in it (SmallWorld.Spawn adds).
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";                 // $ token, e.g. "$piece_forge"
    public float m_rangeBuild = 10f;
    public int m_level = 1;                    // the level with its extensions (host-set)

    public int GetLevel(bool checkExtensions)
    {
        return m_level;
    }

    // The first placed station of that name whose build range covers the point; null when none.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        for (int i = 0; i < s_allStations.Count; i++)
        {
            CraftingStation s = s_allStations[i];
            if (s == null || s.m_name != name)
            {
                continue;
            }
            Vector3 d = s.transform.position - point;
            if (d.sqrMagnitude <= s.m_rangeBuild * s.m_rangeBuild)
            {
                return s;
            }
        }
        return null;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "";
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

// A dead player's grave; it holds an inventory like a chest but is no chest.
public class TombStone : MonoBehaviour
{
}

// Something the player picks by hand (berries, branches ...).
public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";         // $ token used instead of the item's name when set

    // Picking it counts in the statistics and hands its item to the picker; picked, it is gone.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        PlayerProfile.PlayerStats stats = Game.instance.GetPlayerProfile().Stats;
        stats.Inc(stats.m_pickableStats, Utils.GetPrefabName(gameObject));
        GameObject item = SmallWorld.Spawn(m_itemPrefab.name, transform.position);
        item.GetComponent<ItemDrop>().m_itemData.m_stack = m_amount;
        character.Pickup(item);
        SmallWorld.Despawn(gameObject);
        return true;
    }
}
