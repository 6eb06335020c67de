// Stand-in for another plugin a player has installed beside this one (a content mod): it adds an
// item, a creature, a building piece and a location to the game once the game's databases hold
// their own content. Every prefab it adds carries its own component, WildLandsObject.
using BepInEx;
using UnityEngine;

[BepInPlugin("example.wildlands", "Wild_Lands", "1.2.0")]
public class WildLandsPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        Localization loc = Localization.instance;
        loc.AddWord("item_amber", "Amber");
        loc.AddWord("enemy_frostwolf", "Frost wolf");
        loc.AddWord("piece_wolftotem", "Wolf totem");
        loc.AddWord("location_frostden", "Frost den");

        GameObject amber = SmallWorld.Prefab("Amber", g =>
        {
            g.AddComponent<WildLandsObject>();
            ItemDrop.ItemData.SharedData shared = g.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_amber";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_icons = new[] { SmallWorld.Icon("Amber") };
            // What a picked-up or dropped Amber is made from: the prefab, once the database holds it.
            g.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Amber") ?? g;
        });
        GameObject wolf = SmallWorld.Prefab("Frostwolf", g =>
        {
            g.AddComponent<WildLandsObject>();
            Character c = g.AddComponent<Character>();
            c.m_name = "$enemy_frostwolf";
            c.m_faction = Character.Faction.MountainMonsters;
            c.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
        });
        GameObject totem = SmallWorld.Prefab("piece_wolftotem", g =>
        {
            g.AddComponent<WildLandsObject>();
            Piece p = g.AddComponent<Piece>();
            p.m_name = "$piece_wolftotem";
            p.m_icon = SmallWorld.Icon("piece_wolftotem");
            p.m_resources = new[] { new Piece.Requirement { m_resItem = amber.GetComponent<ItemDrop>(), m_amount = 2 } };
        });
        GameObject den = SmallWorld.Prefab("FrostDen", g =>
        {
            g.AddComponent<WildLandsObject>();
            g.AddComponent<Location>().m_exteriorRadius = 10f;
        });

        ObjectDB.instance.m_items.Add(amber);
        ZNetScene.instance.m_prefabs.AddRange(new[] { amber, wolf, totem });
        // The totem is built with the hammer.
        ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(totem);
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = "FrostDen",
            m_biome = Heightmap.Biome.Mountain,
            m_quantity = 1,
            m_prefab = den
        });
        // The world generates one den, in the mountains.
        Location.Register(SmallWorld.Spawn("FrostDen", new Vector3(300f, 0f, 300f)).GetComponent<Location>());
    }
}

public class WildLandsObject : MonoBehaviour
{
}
