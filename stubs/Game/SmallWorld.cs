// Stand-in for the game's classes (the game assembly is not available here), written from the
// plugin's callers: the small example world the stand-in game builds for the example program and
// the tests, with at least two cards on every card page where it can.
//
// The map (Heightmap.FindBiome): the x axis is cut into 100 m bands, z does not matter.
//   x < -50 Ocean | -50..50 Meadows | 50..150 BlackForest | 150..250 Swamp | 250..350 Mountain
//   350..450 Plains | 450..550 Mistlands | 550..650 AshLands | 650..750 DeepNorth | x >= 750 Ocean
// The player spawns at (0,0,0) in Meadows. Create places one instance of every location, the two
// traders and the Vegvisir well away from the spawn point (z = +-300 and beyond), so nothing is
// found before the player moves, and rune stones at (-30,0,150) and (30,0,150); hosts and tests place
// their own instances with Spawn.
//
// The character save: with a data folder, the local player (Player.Save: custom data, known
// things, inventory) and the profile's statistics are written to <DataFolder>/characters/<name>.txt
// when the player leaves (DespawnPlayer, Destroy) or on SaveCharacter (Game.SavePlayerProfile),
// and read back by SpawnPlayer. Without a data folder nothing is saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class SmallWorld
{
    public const long WorldUID = 42;
    public const string WorldName = "Midgard";
    public const string PlayerName = "Ragnar";
    public const long PlayerID = 1001;

    // Map: 2048 x 2048 pixels of 12 m.
    public const int MapTextureSize = 2048;
    public const float MapPixelSize = 12f;

    public static readonly Vector3 SpawnPoint = Vector3.zero;

    // Where Create puts the world's placed objects.
    public static readonly Vector3 EikthyrnirPos = new Vector3(0f, 0f, 300f);
    public static readonly Vector3 Ruin1Pos = new Vector3(-20f, 0f, -300f);
    public static readonly Vector3 Ruin2Pos = new Vector3(20f, 0f, -400f);
    public static readonly Vector3 GDKingPos = new Vector3(100f, 0f, 300f);
    public static readonly Vector3 VegvisirPos = new Vector3(0f, 0f, 600f);
    public static readonly Vector3 HaldorPos = new Vector3(100f, 0f, -300f);
    public static readonly Vector3 HildirPos = new Vector3(0f, 0f, -700f);
    public static readonly Vector3 RuneStonePos = new Vector3(-30f, 0f, 150f);
    public static readonly Vector3 TaleStonePos = new Vector3(30f, 0f, 150f);

    // The folder of the character save (null: no save); set by Create.
    public static string DataFolder;

    // Everything Create and Spawn made, destroyed by Destroy.
    private static readonly List<UnityEngine.Object> s_objects = new List<UnityEngine.Object>();
    // The live instances Spawn placed in the world.
    private static readonly List<GameObject> s_placed = new List<GameObject>();
    // Prefab name -> what puts its components on a GameObject (used for the prefab and for every
    // live instance, so instances look like their prefab).
    private static readonly Dictionary<string, Action<GameObject>> s_makers = new Dictionary<string, Action<GameObject>>();
    private static readonly Dictionary<string, GameObject> s_items = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();
    private static Texture2D s_iconTexture;

    // ------------------------------------------------------------------ lifetime

    // Builds the world and the game's singletons. A world that exists already is torn down first.
    public static void Create(string dataFolder)
    {
        if (s_objects.Count > 0 || ObjectDB.instance != null)
        {
            // The language is a game setting, not part of the world: it survives the rebuild.
            string language = Localization.s_language;
            Destroy();
            Localization.s_language = language;
        }
        DataFolder = dataFolder;
        if (!string.IsNullOrEmpty(dataFolder))
        {
            Directory.CreateDirectory(dataFolder);
        }

        AddWords();
        BuildItems();
        BuildPrefabs();
        BuildRecipes();
        BuildLocations();
        BuildEvents();
        BuildSpawnSystem();
        BuildSingletons();
        BuildAchievements();
        PlaceWorld();
    }

    // Creates the local player at the spawn point (a player already there leaves first).
    public static Player SpawnPlayer()
    {
        if (ObjectDB.instance == null)
        {
            throw new InvalidOperationException("SmallWorld.SpawnPlayer: no world; call Create first");
        }
        if (Player.m_localPlayer != null)
        {
            DespawnPlayer();
        }
        Player p = Spawn("Player", SpawnPoint).GetComponent<Player>();
        p.m_playerID = PlayerID;
        p.m_playerName = PlayerName;
        LoadCharacter(p);
        Player.m_localPlayer = p;
        return p;
    }

    // The local player leaves the world: its save is written and the object destroyed.
    public static void DespawnPlayer()
    {
        Player p = Player.m_localPlayer;
        if ((object)p == null)
        {
            return;
        }
        SaveCharacter();
        Player.m_localPlayer = null;
        Despawn(p.gameObject);
    }

    // Tears the world down: the player leaves, every object made here is destroyed and every
    // singleton, live list and host flag of the stand-in game is reset.
    public static void Destroy()
    {
        DespawnPlayer();
        for (int i = s_objects.Count - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(s_objects[i]);
        }
        s_objects.Clear();
        s_placed.Clear();
        s_makers.Clear();
        s_items.Clear();
        s_icons.Clear();
        s_iconTexture = null;

        Character.s_characters.Clear();
        Piece.s_allPieces.Clear();
        CraftingStation.s_allStations.Clear();
        Location.s_allLocations.Clear();
        SpawnSystem.m_instances.Clear();
        Achievements.All.Clear();

        ObjectDB.instance = null;
        ZNetScene.instance = null;
        ZoneSystem.instance = null;
        RandEventSystem.instance = null;
        ZNet.instance = null;
        Game.instance = null;
        MessageHud.instance = null;
        Minimap.instance = null;
        Console.instance = null;
        Chat.instance = null;
        InventoryGui.instance = null;

        Localization.Reset();
        Localization.s_language = "English";
        TextInput.s_visible = false;
        Menu.s_visible = false;
        StoreGui.s_visible = false;
        Minimap.s_inTextInput = false;
        Ship.s_localShip = null;
        Terminal.s_cheatsEnabled = false;
        DataFolder = null;
    }

    // ------------------------------------------------------------------ placing things

    // A live instance of a ZNetScene prefab (creature, trader, piece, pickable, Vegvisir) at the
    // position, named "<prefab>(Clone)" like the engine's instances, and entered in the game's
    // live lists (characters, pieces, stations).
    public static GameObject Spawn(string prefab, Vector3 position)
    {
        Action<GameObject> make;
        if (!s_makers.TryGetValue(prefab, out make))
        {
            throw new ArgumentException("SmallWorld.Spawn: no prefab named " + prefab);
        }
        GameObject go = Track(new GameObject(prefab + "(Clone)"));
        s_placed.Add(go);
        go.transform.position = position;
        make(go);
        Character c = go.GetComponent<Character>();
        if (c != null)
        {
            go.AddComponent<ZNetView>().m_zdo = new ZDO();
            Character.s_characters.Add(c);
        }
        Piece piece = go.GetComponent<Piece>();
        if (piece != null)
        {
            Piece.s_allPieces.Add(piece);
        }
        CraftingStation station = go.GetComponent<CraftingStation>();
        if (station != null)
        {
            CraftingStation.s_allStations.Add(station);
        }
        return go;
    }

    // A placed instance of one of the world's locations (Eikthyrnir, Ruin1, Ruin2, GDKing).
    private static void PlaceLocation(string prefab, Vector3 position)
    {
        Location.Register(Spawn(prefab, position).GetComponent<Location>());
    }

    // Removes a live instance made by Spawn from the game's lists and destroys it.
    public static void Despawn(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        Character c = go.GetComponent<Character>();
        if (c != null)
        {
            Character.s_characters.Remove(c);
        }
        Piece piece = go.GetComponent<Piece>();
        if (piece != null)
        {
            Piece.s_allPieces.Remove(piece);
        }
        CraftingStation station = go.GetComponent<CraftingStation>();
        if (station != null)
        {
            CraftingStation.s_allStations.Remove(station);
        }
        s_objects.Remove(go);
        s_placed.Remove(go);
        UnityEngine.Object.Destroy(go);
    }

    // The player has left: the world unloads and its placed objects leave the scene. The game keeps
    // them in its world data; the stand-in keeps each object as it is.
    public static void UnloadWorld()
    {
        foreach (GameObject go in s_placed)
        {
            go.SetActive(false);
        }
    }

    // The world loads again for the player entering it: each placed object starts afresh.
    public static void LoadWorld()
    {
        foreach (GameObject go in s_placed)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                mb.m_started = false;
            }
            go.SetActive(true);
        }
    }

    // ------------------------------------------------------------------ character save

    public static string CharacterFile(string playerName)
    {
        return string.IsNullOrEmpty(DataFolder) ? null : Path.Combine(DataFolder, "characters", playerName + ".txt");
    }

    // Writes the local player's save (Player.Save): one "key<TAB>value" line per custom data
    // entry, with backslash, tab and line breaks escaped.
    public static void SaveCharacter()
    {
        Player p = Player.m_localPlayer;
        string file = (object)p != null ? CharacterFile(p.m_playerName) : null;
        if (file == null)
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        StringBuilder sb = new StringBuilder();
        p.Save(sb);
        Game.instance.GetPlayerProfile().Save(sb);
        File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
    }

    // A line of the save that is no custom data entry: a tab before each field.
    internal static void Record(StringBuilder sb, params object[] fields)
    {
        foreach (object f in fields)
        {
            sb.Append('\t').Append(Escape(Convert.ToString(f, System.Globalization.CultureInfo.InvariantCulture)));
        }
        sb.Append('\n');
    }

    private static void LoadCharacter(Player p)
    {
        string file = CharacterFile(p.m_playerName);
        if (file == null || !File.Exists(file))
        {
            return;
        }
        foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0)
            {
                p.m_customData[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
            }
            else if (tab == 0)
            {
                string[] fields = Array.ConvertAll(line.Split('\t'), Unescape);
                p.Load(fields);
                Game.instance.GetPlayerProfile().Load(fields);
            }
        }
    }

    internal static string Escape(string s)
    {
        return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
    }

    private static string Unescape(string s)
    {
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length)
            {
                char n = s[++i];
                sb.Append(n == 't' ? '\t' : n == 'r' ? '\r' : n == 'n' ? '\n' : n);
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------ building

    private static T Track<T>(T obj) where T : UnityEngine.Object
    {
        s_objects.Add(obj);
        return obj;
    }

    // A prefab: a GameObject named like the game's prefab, filled by its maker (mods make theirs
    // here too). Prefabs are assets, not in the scene: inactive, so their scripts never run.
    public static GameObject Prefab(string name, Action<GameObject> make)
    {
        s_makers[name] = make;
        GameObject go = Track(new GameObject(name));
        go.SetActive(false);
        make(go);
        return go;
    }

    // A small one-colour icon (its colour from the name, so icons differ); one per name.
    public static Sprite Icon(string name)
    {
        Sprite cached;
        if (s_icons.TryGetValue(name, out cached))
        {
            return cached;
        }
        if (s_iconTexture == null)
        {
            s_iconTexture = Track(new Texture2D(256, 256));
            s_iconTexture.name = "SmallWorldIcons";
        }
        int cell = s_icons.Count;
        int x0 = cell % 8 * 32;
        int y0 = cell / 8 * 32;
        int h = name.GetStableHashCode();
        Color c = new Color(0.3f + (h & 0xff) / 365f, 0.3f + ((h >> 8) & 0xff) / 365f, 0.3f + ((h >> 16) & 0xff) / 365f, 1f);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                s_iconTexture.SetPixel(x0 + x, y0 + y, c);
            }
        }
        s_iconTexture.Apply();
        Sprite s = Track(Sprite.Create(s_iconTexture, new Rect(x0, y0, 32, 32), new Vector2(0.5f, 0.5f)));
        s.name = name;
        s_icons[name] = s;
        return s;
    }

    private static GameObject MakeItem(string prefab, string token, ItemDrop.ItemData.ItemType type, Action<ItemDrop.ItemData.SharedData> more)
    {
        Sprite icon = Icon(prefab);
        GameObject go = Prefab(prefab, g =>
        {
            ItemDrop drop = g.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_icons = new[] { icon };
            if (more != null)
            {
                more(drop.m_itemData.m_shared);
            }
            drop.m_itemData.m_dropPrefab = s_items.ContainsKey(prefab) ? s_items[prefab] : g;
        });
        s_items[prefab] = go;
        return go;
    }

    private static ItemDrop Drop(string prefab)
    {
        return s_items[prefab].GetComponent<ItemDrop>();
    }

    private static Piece.Requirement Req(string item, int amount)
    {
        return new Piece.Requirement { m_resItem = Drop(item), m_amount = amount };
    }

    private static readonly List<GameObject> s_sceneObjects = new List<GameObject>();
    private static readonly List<GameObject> s_hammerPieces = new List<GameObject>();

    private static void BuildItems()
    {
        ItemDrop.ItemData.ItemType material = ItemDrop.ItemData.ItemType.Material;
        ItemDrop.ItemData.ItemType trophy = ItemDrop.ItemData.ItemType.Trophy;
        ItemDrop.ItemData.ItemType fish = ItemDrop.ItemData.ItemType.Fish;
        ItemDrop.ItemData.ItemType consumable = ItemDrop.ItemData.ItemType.Consumable;

        MakeItem("Wood", "$item_wood", material, null);
        MakeItem("Bronze", "$item_bronze", material, null);
        MakeItem("RawMeat", "$item_meat_raw", material, null);
        MakeItem("Raspberry", "$item_raspberries", consumable, s =>
        {
            s.m_food = 7f;
            s.m_foodStamina = 20f;
        });
        MakeItem("CookedMeat", "$item_meat_cooked", consumable, s =>
        {
            s.m_food = 30f;
            s.m_foodStamina = 10f;
        });
        MakeItem("Fish1", "$item_fish1", fish, null);
        MakeItem("Fish2", "$item_fish2", fish, null);
        MakeItem("TrophyBoar", "$item_trophy_boar", trophy, null);
        MakeItem("TrophyGreydwarf", "$item_trophy_greydwarf", trophy, null);
        MakeItem("TrophyEikthyr", "$item_trophy_eikthyr", trophy, null);
        MakeItem("TrophyTheElder", "$item_trophy_elder", trophy, null);
        MakeItem("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, s => s.m_maxQuality = 4);
        // The Lox saddle exists only as the Lox's m_saddleItem: it is not an ObjectDB item here,
        // so it gets no card.
        MakeItem("SaddleLox", "$item_saddle_lox", ItemDrop.ItemData.ItemType.Utility, null);
    }

    private static void BuildPrefabs()
    {
        // Building pieces of the hammer (the repair tool is skipped by the catalog).
        s_hammerPieces.Add(Prefab("piece_workbench", g =>
        {
            MakePiece(g, "$piece_workbench", Piece.PieceCategory.Crafting, Req("Wood", 10));
            CraftingStation s = g.AddComponent<CraftingStation>();
            s.m_name = "$piece_workbench";
            s.m_rangeBuild = 20f;
        }));
        s_hammerPieces.Add(Prefab("piece_chest_wood", g =>
        {
            MakePiece(g, "$piece_chestwood", Piece.PieceCategory.Furniture, Req("Wood", 10));
            Container c = g.AddComponent<Container>();
            c.m_name = "$piece_chestwood";
        }));
        s_hammerPieces.Add(Prefab("forge", g =>
        {
            MakePiece(g, "$piece_forge", Piece.PieceCategory.Crafting, Req("Wood", 4), Req("Bronze", 2));
            CraftingStation s = g.AddComponent<CraftingStation>();
            s.m_name = "$piece_forge";
            s.m_rangeBuild = 20f;
        }));
        s_hammerPieces.Add(Prefab("piece_repair", g =>
        {
            MakePiece(g, "$piece_repair", Piece.PieceCategory.Misc);
            g.GetComponent<Piece>().m_repairPiece = true;
        }));
        GameObject hammerTable = Track(new GameObject("_HammerPieceTable"));
        PieceTable table = hammerTable.AddComponent<PieceTable>();
        table.m_pieces.AddRange(s_hammerPieces);
        MakeItem("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, s => s.m_buildPieces = table);

        s_sceneObjects.Add(Prefab("Player", MakePlayer));
        s_sceneObjects.Add(Prefab("Boar", g =>
        {
            Character c = MakeCharacter(g, "$enemy_boar", Character.Faction.AnimalsVeg, false, "TrophyBoar", "RawMeat");
            c.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
            g.AddComponent<Tameable>();
            g.AddComponent<Procreation>().m_offspring = g;
        }));
        s_sceneObjects.Add(Prefab("Lox", g =>
        {
            Character c = MakeCharacter(g, "$enemy_lox", Character.Faction.AnimalsVeg, false, "RawMeat");
            g.AddComponent<Tameable>().m_saddleItem = Drop("SaddleLox");
            g.AddComponent<Sadle>().m_character = c;
        }));
        s_sceneObjects.Add(Prefab("Greydwarf", g =>
        {
            Character c = MakeCharacter(g, "$enemy_greydwarf", Character.Faction.ForestMonsters, false, "TrophyGreydwarf", "Wood");
            c.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
            c.m_damageModifiers.m_pierce = HitData.DamageModifier.Resistant;
        }));
        s_sceneObjects.Add(Prefab("Eikthyr", g =>
        {
            Character c = MakeCharacter(g, "$enemy_eikthyr", Character.Faction.Boss, true, "TrophyEikthyr");
            c.m_defeatSetGlobalKey = "defeated_eikthyr";
            c.m_damageModifiers.m_lightning = HitData.DamageModifier.Immune;
        }));
        s_sceneObjects.Add(Prefab("gd_king", g =>
        {
            Character c = MakeCharacter(g, "$enemy_gdking", Character.Faction.Boss, true, "TrophyTheElder", "Wood");
            c.m_defeatSetGlobalKey = "defeated_gdking";
            c.m_damageModifiers.m_chop = HitData.DamageModifier.Weak;
            c.m_damageModifiers.m_pierce = HitData.DamageModifier.VeryResistant;
        }));
        s_sceneObjects.Add(Prefab("Haldor", g => g.AddComponent<Trader>().m_name = "$npc_haldor"));
        s_sceneObjects.Add(Prefab("Hildir", g => g.AddComponent<Trader>().m_name = "$npc_hildir"));
        s_sceneObjects.Add(Prefab("Pickable_Raspberry", g => g.AddComponent<Pickable>().m_itemPrefab = s_items["Raspberry"]));
        s_sceneObjects.Add(Prefab("Pickable_Branch", g =>
        {
            Pickable p = g.AddComponent<Pickable>();
            p.m_itemPrefab = s_items["Wood"];
            p.m_overrideName = "$pickable_branch";
        }));
        s_sceneObjects.Add(Prefab("Vegvisir_Eikthyr", g =>
        {
            Vegvisir v = g.AddComponent<Vegvisir>();
            v.m_name = "$piece_vegvisir";
            v.m_locations.Add(new Vegvisir.VegvisirLocation { m_locationName = "Eikthyrnir" });
        }));
        s_sceneObjects.Add(Prefab("Karve", g => g.AddComponent<Ship>()));
        // A rune stone without a label: its text is not kept among the player's known texts.
        s_sceneObjects.Add(Prefab("RuneStone_Meadows", g =>
        {
            g.AddComponent<RuneStone>().m_text = "$lore_meadows_text";
        }));
        // One with a label: the player keeps its text among the known texts.
        s_sceneObjects.Add(Prefab("RuneStone_Tale", g =>
        {
            RuneStone r = g.AddComponent<RuneStone>();
            r.m_label = "$lore_a";
            r.m_text = "$lore_a_text";
        }));
    }

    private static void MakePlayer(GameObject g)
    {
        Player p = g.AddComponent<Player>();
        p.m_name = "$player";
        p.m_faction = Character.Faction.Players;
        // The game's camera follows the player: here it stands where the player does, looking along +z.
        g.AddComponent<Camera>();
    }

    private static Character MakeCharacter(GameObject g, string token, Character.Faction faction, bool boss, params string[] drops)
    {
        Character c = g.AddComponent<Character>();
        c.m_name = token;
        c.m_faction = faction;
        c.m_boss = boss;
        CharacterDrop cd = g.AddComponent<CharacterDrop>();
        foreach (string d in drops)
        {
            cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_items[d] });
        }
        return c;
    }

    private static void MakePiece(GameObject g, string token, Piece.PieceCategory category, params Piece.Requirement[] resources)
    {
        Piece p = g.AddComponent<Piece>();
        p.m_name = token;
        p.m_category = category;
        p.m_resources = resources;
        p.m_icon = Icon(Utils.GetPrefabName(g));
    }

    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    private static void BuildRecipes()
    {
        Recipe sword = Track(new Recipe());
        sword.name = "Recipe_SwordBronze";
        sword.m_item = Drop("SwordBronze");
        sword.m_craftingStation = s_hammerPieces[2].GetComponent<CraftingStation>();
        sword.m_minStationLevel = 1;
        sword.m_resources = new[] { Req("Bronze", 8), Req("Wood", 2) };
        s_recipes.Add(sword);

        Recipe hammer = Track(new Recipe());
        hammer.name = "Recipe_Hammer";
        hammer.m_item = Drop("Hammer");
        hammer.m_craftingStation = null;
        hammer.m_resources = new[] { Req("Wood", 3) };
        s_recipes.Add(hammer);
    }

    private static readonly List<ZoneSystem.ZoneLocation> s_locations = new List<ZoneSystem.ZoneLocation>();

    private static void BuildLocations()
    {
        AddLocation("Eikthyrnir", Heightmap.Biome.Meadows, 12f, "Eikthyr");
        AddLocation("Ruin1", Heightmap.Biome.Meadows, 5f, null, "$loc_oldruin");
        AddLocation("Ruin2", Heightmap.Biome.Meadows, 5f, null);
        AddLocation("GDKing", Heightmap.Biome.BlackForest, 12f, "gd_king");
    }

    // A location prefab with the label shown when it is found; an altar gets a child "offeraltar"
    // holding its OfferingBowl.
    private static void AddLocation(string name, Heightmap.Biome biome, float radius, string boss, string label = "")
    {
        // Looked up now: the scene's prefab list is gone by the time instances are placed.
        GameObject bossPrefab = boss != null ? ScenePrefab(boss) : null;
        GameObject prefab = Prefab(name, g =>
        {
            Location l = g.AddComponent<Location>();
            l.m_exteriorRadius = radius;
            l.m_discoverLabel = label;
            if (boss != null)
            {
                GameObject altar = Track(new GameObject("offeraltar"));
                altar.transform.SetParent(g.transform);
                altar.transform.localPosition = Vector3.zero;
                OfferingBowl bowl = altar.AddComponent<OfferingBowl>();
                bowl.m_name = "$piece_offerbowl";
                bowl.m_bossPrefab = bossPrefab;
            }
        });
        s_locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = name,
            m_biome = biome,
            m_quantity = 1,
            m_enable = true,
            m_prefab = prefab
        });
    }

    private static GameObject ScenePrefab(string name)
    {
        foreach (GameObject go in s_sceneObjects)
        {
            if (go.name == name)
            {
                return go;
            }
        }
        return null;
    }

    private static readonly List<RandomEvent> s_events = new List<RandomEvent>();

    private static void BuildEvents()
    {
        s_events.Add(new RandomEvent
        {
            m_name = "army_eikthyr",
            m_biome = Heightmap.Biome.Meadows,
            m_startMessage = "$event_eikthyr_start",
            m_endMessage = "$event_eikthyr_end",
            m_eventRange = 100f,
            m_spawn = new List<SpawnSystem.SpawnData> { Spawner("Boar", Heightmap.Biome.Meadows, true) }
        });
        s_events.Add(new RandomEvent
        {
            m_name = "army_theelder",
            m_biome = Heightmap.Biome.BlackForest,
            m_startMessage = "$event_theelder_start",
            m_endMessage = "$event_theelder_end",
            m_eventRange = 100f,
            m_spawn = new List<SpawnSystem.SpawnData> { Spawner("Greydwarf", Heightmap.Biome.BlackForest, true) }
        });
    }

    // One spawn system with one list: Boar in Meadows, Greydwarf in BlackForest, Lox in Plains,
    // and a switched-off Greydwarf spawner in Mountain (which must not count).
    private static void BuildSpawnSystem()
    {
        GameObject listGo = Track(new GameObject("_SpawnList"));
        SpawnSystemList list = listGo.AddComponent<SpawnSystemList>();
        list.m_spawners.Add(Spawner("Boar", Heightmap.Biome.Meadows, true));
        list.m_spawners.Add(Spawner("Greydwarf", Heightmap.Biome.BlackForest, true));
        list.m_spawners.Add(Spawner("Lox", Heightmap.Biome.Plains, true));
        list.m_spawners.Add(Spawner("Greydwarf", Heightmap.Biome.Mountain, false));

        GameObject sysGo = Track(new GameObject("_ZoneCtrl"));
        SpawnSystem sys = sysGo.AddComponent<SpawnSystem>();
        sys.m_spawnLists.Add(list);
        SpawnSystem.Register(sys);
    }

    private static SpawnSystem.SpawnData Spawner(string prefab, Heightmap.Biome biome, bool enabled)
    {
        return new SpawnSystem.SpawnData { m_name = prefab, m_prefab = ScenePrefab(prefab), m_biome = biome, m_enabled = enabled };
    }

    // A singleton of the game. The databases wake (and register themselves) only once the content
    // they load with the scene is in place: their caller activates them.
    private static T Singleton<T>(string name, bool awake = true) where T : Component
    {
        GameObject go = Track(new GameObject(name));
        go.SetActive(awake);
        return go.AddComponent<T>();
    }

    private static void BuildSingletons()
    {
        ObjectDB db = Singleton<ObjectDB>("_GameMain_ObjectDB", false);
        foreach (KeyValuePair<string, GameObject> kv in s_items)
        {
            if (kv.Key != "SaddleLox")
            {
                db.m_items.Add(kv.Value);
            }
        }
        db.m_recipes.AddRange(s_recipes);
        db.gameObject.SetActive(true);

        // The scene knows the items too (they are networked objects), then the other prefabs.
        ZNetScene scene = Singleton<ZNetScene>("_NetScene", false);
        scene.m_prefabs.AddRange(db.m_items);
        scene.m_prefabs.AddRange(s_hammerPieces);
        scene.m_prefabs.AddRange(s_sceneObjects);
        scene.gameObject.SetActive(true);

        ZoneSystem zones = Singleton<ZoneSystem>("_ZoneSystem", false);
        zones.m_locations.AddRange(s_locations);
        zones.gameObject.SetActive(true);

        RandEventSystem events = Singleton<RandEventSystem>("_RandEventSystem", false);
        events.m_events.AddRange(s_events);
        events.gameObject.SetActive(true);

        ZNet net = Singleton<ZNet>("_ZNet");
        net.m_worldUID = WorldUID;
        net.m_worldName = WorldName;
        net.m_isServer = true;
        ZNet.instance = net;

        Game game = Singleton<Game>("_Game");
        game.m_playerProfile = new PlayerProfile();
        Game.instance = game;

        MessageHud.instance = Singleton<MessageHud>("_MessageHud");

        Minimap map = Singleton<Minimap>("_Minimap");
        map.m_pixelSize = MapPixelSize;
        map.m_textureSize = MapTextureSize;
        map.SetExplored(new BitArray(MapTextureSize * MapTextureSize));
        foreach (Minimap.PinType pin in Enum.GetValues(typeof(Minimap.PinType)))
        {
            map.m_icons.Add(new Minimap.SpriteData { m_name = pin, m_icon = Icon("pin_" + pin) });
        }
        map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "Eikthyrnir", m_icon = Icon("location_Eikthyrnir") });
        Minimap.instance = map;

        // The console starts closed: its window object is inactive.
        Console console = Singleton<Console>("_Console");
        GameObject window = Track(new GameObject("Chat_box"));
        window.transform.SetParent(console.transform);
        window.SetActive(false);
        console.m_chatWindow = window.transform;
        Console.instance = console;

        Chat.instance = Singleton<Chat>("_Chat");
        InventoryGui.instance = Singleton<InventoryGui>("_InventoryGui");

        s_recipes.Clear();
        s_locations.Clear();
        s_events.Clear();
        s_sceneObjects.Clear();
        s_hammerPieces.Clear();
    }

    private static void BuildAchievements()
    {
        Achievements.All.Add(MakeAchievement("BoarHunter", "$achievement_boarhunter", false,
            Requirement(Achievement.CountType.EnemyKills, "Boar", 1f)));
        Achievements.All.Add(MakeAchievement("Smith", "$achievement_smith", false,
            Requirement(Achievement.CountType.ItemCrafts, "SwordBronze", 1f)));
        Achievements.All.Add(MakeAchievement("Forager", "$achievement_forager", false,
            Requirement(Achievement.CountType.Pickables, "Pickable_Raspberry", 10f),
            Requirement(Achievement.CountType.FoodEaten, "Raspberry", 5f)));
        Achievements.All.Add(MakeAchievement("Builder", "$achievement_builder", false,
            new Achievement.Requirement
            {
                m_type = Achievement.CountType.General,
                m_stat = PlayerStatType.Builds,
                m_operator = RequirementOperator.GreaterOrEqual,
                m_value = 3f
            }));
        Achievements.All.Add(MakeAchievement("AntlersDown", "$achievement_antlersdown", true,
            Requirement(Achievement.CountType.EnemyKills, "Eikthyr", 1f)));
    }

    private static Achievement.Requirement Requirement(Achievement.CountType type, string prefab, float value)
    {
        return new Achievement.Requirement
        {
            m_type = type,
            m_prefab = prefab,
            m_operator = RequirementOperator.GreaterOrEqual,
            m_value = value
        };
    }

    private static Achievement MakeAchievement(string id, string token, bool secret, params Achievement.Requirement[] requirements)
    {
        Achievement a = new Achievement
        {
            m_id = id,
            m_name = token,
            m_description = token + "_desc",
            m_secret = secret,
            m_icon = Icon("ach_" + id),
            m_iconLocked = Icon("ach_" + id + "_locked")
        };
        a.m_requirements.AddRange(requirements);
        return a;
    }

    // One instance of every location, the traders and the Vegvisir (positions at the top).
    private static void PlaceWorld()
    {
        PlaceLocation("Eikthyrnir", EikthyrnirPos);
        PlaceLocation("Ruin1", Ruin1Pos);
        PlaceLocation("Ruin2", Ruin2Pos);
        PlaceLocation("GDKing", GDKingPos);
        Spawn("Vegvisir_Eikthyr", VegvisirPos);
        Spawn("Haldor", HaldorPos);
        Spawn("Hildir", HildirPos);
        Spawn("RuneStone_Meadows", RuneStonePos);
        Spawn("RuneStone_Tale", TaleStonePos);
    }

    // ------------------------------------------------------------------ words

    // The English texts of the world's $ tokens (what Localization.Localize answers).
    private static void AddWords()
    {
        Localization loc = Localization.instance;
        string[] words =
        {
            "item_wood", "Wood",
            "item_bronze", "Bronze",
            "item_meat_raw", "Raw meat",
            "item_raspberries", "Raspberries",
            "item_meat_cooked", "Cooked meat",
            "item_fish1", "Perch",
            "item_fish2", "Pike",
            "item_trophy_boar", "Boar trophy",
            "item_trophy_greydwarf", "Greydwarf trophy",
            "item_trophy_eikthyr", "Eikthyr trophy",
            "item_trophy_elder", "The Elder trophy",
            "item_sword_bronze", "Bronze sword",
            "item_hammer", "Hammer",
            "item_saddle_lox", "Lox saddle",
            "enemy_boar", "Boar",
            "enemy_lox", "Lox",
            "enemy_greydwarf", "Greydwarf",
            "enemy_eikthyr", "Eikthyr",
            "enemy_gdking", "The Elder",
            "npc_haldor", "Haldor",
            "npc_hildir", "Hildir",
            "pickable_branch", "Branch",
            "piece_workbench", "Workbench",
            "piece_chestwood", "Wood chest",
            "piece_forge", "Forge",
            "piece_repair", "Repair",
            "piece_vegvisir", "Vegvisir",
            "piece_offerbowl", "Sacrificial altar",
            "player", "Human",
            "biome_meadows", "Meadows",
            "biome_blackforest", "Black Forest",
            "biome_swamp", "Swamp",
            "biome_mountain", "Mountain",
            "biome_plains", "Plains",
            "biome_mistlands", "Mistlands",
            "biome_ashlands", "Ashlands",
            "biome_deepnorth", "Deep North",
            "biome_ocean", "Ocean",
            "loc_oldruin", "Old ruin",
            "event_eikthyr_start", "Eikthyr rallies the creatures of the forest",
            "event_eikthyr_end", "The creatures are calming down",
            "event_theelder_start", "The forest is moving...",
            "event_theelder_end", "The forest rests again",
            "inventory_blunt", "Blunt",
            "inventory_slash", "Slash",
            "inventory_pierce", "Pierce",
            "inventory_chop", "Chop",
            "inventory_pickaxe", "Pickaxe",
            "inventory_fire", "Fire",
            "inventory_frost", "Frost",
            "inventory_lightning", "Lightning",
            "inventory_poison", "Poison",
            "inventory_spirit", "Spirit",
            "lore_a", "The first runestone",
            "lore_a_text", "Here the tale of the tenth world begins.",
            "lore_meadows_text", "Nine worlds hang on the branches of the great tree.",
            "achievement_boarhunter", "Boar hunter",
            "achievement_boarhunter_desc", "Kill a boar",
            "achievement_smith", "Smith",
            "achievement_smith_desc", "Craft a bronze sword",
            "achievement_forager", "Forager",
            "achievement_forager_desc", "Pick 10 raspberries and eat 5",
            "achievement_builder", "Builder",
            "achievement_builder_desc", "Build three pieces",
            "achievement_antlersdown", "Antlers down",
            "achievement_antlersdown_desc", "Defeat Eikthyr"
        };
        for (int i = 0; i + 1 < words.Length; i += 2)
        {
            loc.AddWord(words[i], words[i + 1]);
        }
        // Skill names: "$skill_<name>" as the enum spells it, e.g. "$skill_woodcutting" "WoodCutting".
        foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
        {
            if (t != Skills.SkillType.None && t != Skills.SkillType.All)
            {
                loc.AddWord("skill_" + t.ToString().ToLowerInvariant(), t.ToString());
            }
        }
    }
}
