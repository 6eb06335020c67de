/*
 * Builds an in-memory catalog of collectible cards for the current world. It walks the biome enum,
 * scene prefabs, the recipe and item lists, build-piece tables, zone locations and random events,
 * and files each card as an Entry in All, in ByPage and in kind-specific lookup dictionaries.
 * Build is a coroutine that its caller advances across frames; each long loop yields whenever
 * OverBudget reports that its 3 ms slice is spent. Order matters: recipes are scanned before items
 * so AddItem knows what is craftable, and creatures are carded before events so an event can
 * borrow a creature's trophy icon. After the main pass, spawn-system data can widen creature
 * biomes, mod names can be resolved, and Version is bumped so dependents refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SteamAD;

/// <summary>
///     The world in one pass - biomes, creatures/trophies, traders, nature, items/recipes, building pieces, places, events.
///     The pass is resumable across per-frame yields and keeps each frame's share within a small time budget.
///     Switching world resets state in one turn; CurrentForWorld tells whether the built catalog belongs to the
///     world being played.
/// </summary>
internal static class Catalog
{
    /// <summary>
    /// Every card in registration order; each Entry's Index is its position in this list.
    /// </summary>
    internal static readonly List<Entry> All = new();
    /// <summary>
    /// Card key to card. Place variants merged into a group also get their own place key pointing
    /// at the shared card, so this can hold more keys than All has entries.
    /// </summary>
    internal static readonly Dictionary<string, Entry> ByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Every prefab name seen for a creature maps to its card, including extra prefabs merged under
    /// a token that was already carded.
    /// </summary>
    internal static readonly Dictionary<string, Entry> CreatureByPrefab = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Entry> CreatureByToken = new(StringComparer.Ordinal);
    /// <summary>
    /// Several item prefabs with the same display token all map to the one card created for the
    /// first of them.
    /// </summary>
    internal static readonly Dictionary<string, Entry> ItemByPrefab = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Entry> ItemByToken = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Entry> RecipeByPrefab = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled from build menus and from the UQOL piece list; a prefab found here is not carded
    /// again.
    /// </summary>
    internal static readonly Dictionary<string, Entry> PieceByPrefab = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Entry> NatureByPrefab = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the first piece card registered for each token; later pieces with the same token keep
    /// their own card but do not take this slot.
    /// </summary>
    internal static readonly Dictionary<string, Entry> PieceByToken = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Entry> NatureByToken = new(StringComparer.Ordinal);
    /// <summary>
    /// Each location prefab maps to its group's card, so numbered variants resolve to one card.
    /// </summary>
    internal static readonly Dictionary<string, Entry> PlaceByPrefab = new(StringComparer.Ordinal);
    /// <summary>
    /// Location group name, which is the prefab name with a trailing number stripped, mapped to
    /// that group's card; only BuildPlaces reads it.
    /// </summary>
    private static readonly Dictionary<string, Entry> PlaceByGroup = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Entry> EventByName = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Entry> TraderByToken = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Entry> BiomeByName = new(StringComparer.Ordinal);
    /// <summary>
    /// Page id to that page's cards in registration order; a page list is created when the first
    /// card naming that page is added.
    /// </summary>
    internal static readonly Dictionary<string, List<Entry>> ByPage = new(StringComparer.Ordinal);
    /// <summary>
    /// Times the current slice for OverBudget; Build resets it so the first check of a pass starts
    /// the timer again.
    /// </summary>
    private static readonly Stopwatch Clock = new();
    /// <summary>
    /// Distinct names of mod cards, sorted with the empty name last; rebuilt near the end of each
    /// Build.
    /// </summary>
    internal static readonly List<string> ModList = new();
    // Boss prefab -> the biome of its summoning altar.
    private static readonly Dictionary<string, Heightmap.Biome> BossBiomes = new(StringComparer.Ordinal)
    {
        { "Eikthyr", Heightmap.Biome.Meadows },
        { "gd_king", Heightmap.Biome.BlackForest },
        { "Bonemass", Heightmap.Biome.Swamp },
        { "Dragon", Heightmap.Biome.Mountain },
        { "GoblinKing", Heightmap.Biome.Plains },
        { "SeekerQueen", Heightmap.Biome.Mistlands },
        { "Fader", Heightmap.Biome.AshLands }
    };
    /// <summary>
    /// Set only at the end of a completed Build and cleared by Clear when the next Build starts.
    /// </summary>
    internal static bool Ready;
    /// <summary>
    /// True while a Build pass runs; CanBuild reads it so a second pass is not started on top of
    /// the first.
    /// </summary>
    internal static bool Building;
    /// <summary>
    /// Set only when BuildUqol has added trait cards.
    /// </summary>
    internal static bool HasTraitCards;
    /// <summary>
    /// Fraction done, from 0 to 1: biomes end at 0.05, prefabs run to 0.4, items to 0.6, recipes to
    /// 0.8, pieces to 0.97, and 1 once the catalog is ready.
    /// </summary>
    internal static float Progress;
    /// <summary>
    /// Slice length, in milliseconds, that OverBudget checks against.
    /// </summary>
    private const long BudgetMs = 3;
    /// <summary>
    /// Incremented when a Build finishes and again when spawn biomes resolve later, so any holder
    /// of an older number knows the cards or their biomes changed.
    /// </summary>
    internal static int Version;
    /// <summary>
    /// ObjectDB and ZNetScene instances captured at the start of Build; CurrentForWorld compares
    /// them by reference with the live instances.
    /// </summary>
    private static ObjectDB _db;
    private static ZNetScene _scene;
    /// <summary>
    /// Set once spawn biomes are merged, so TryResolveSpawnBiomes does not OR the same spawn data
    /// in twice; Clear resets it for the next pass.
    /// </summary>
    private static bool _spawnResolved;
    /// <summary>
    /// Returns false on the first call after a reset and starts the clock. After that it returns
    /// true once 3 ms have passed and resets the clock, so the time between frames does not count
    /// and each resumed slice gets a fresh 3 ms window.
    /// </summary>
    private static bool OverBudget()
    {
        if (!Clock.IsRunning)
        {
            Clock.Start();
            return false;
        }

        // Example: a check at 2 ms returns false and keeps timing; a check at 3 ms or later resets
        // the watch and returns true, so the first check after the yield starts timing again.
        if (Clock.ElapsedMilliseconds < BudgetMs) return false;
        Clock.Reset();
        return true;
    }
    // Spawn biomes resolved yet?
    internal static bool SpawnResolved => _spawnResolved;
    /// <summary>
    ///     True exactly when the built catalog belongs to the world the client IS PLAYING - unlike Building/Progress,
    ///     which only mean "a build is running".
    /// </summary>
    internal static bool CurrentForWorld => Ready && ReferenceEquals(_db, ObjectDB.instance) && ReferenceEquals(_scene, ZNetScene.instance);
    /// <summary>
    /// Needs no pass in flight, all three game systems present, and non-empty item and prefab
    /// lists, because Build copies both of those lists right away.
    /// </summary>
    internal static bool CanBuild => !Building && ObjectDB.instance != null && ZNetScene.instance != null
                                     && ZoneSystem.instance != null && ObjectDB.instance.m_items is { Count: > 0 }
                                     && ZNetScene.instance.m_prefabs is { Count: > 0 };
    /// <summary>
    /// Empties every card table and per-pass flag; Version, ModList and the captured instances are
    /// left as they are, since Build sets or rebuilds them itself.
    /// </summary>
    private static void Clear()
    {
        Ready = false;
        All.Clear();
        ByKey.Clear();
        CreatureByPrefab.Clear();
        CreatureByToken.Clear();
        ItemByPrefab.Clear();
        ItemByToken.Clear();
        RecipeByPrefab.Clear();
        PieceByPrefab.Clear();
        NatureByPrefab.Clear();
        PlaceByPrefab.Clear();
        EventByName.Clear();
        TraderByToken.Clear();
        BiomeByName.Clear();
        ByPage.Clear();
        PieceByToken.Clear();
        NatureByToken.Clear();
        PlaceByGroup.Clear();
        _spawnResolved = false;
        HasTraitCards = false;
    }
    /// <summary>
    /// Assigns Index, appends to All, files the card by Key, where a later card with the same key
    /// takes over that key, and appends it to its page list. Kind-specific dictionaries are filled
    /// by the callers.
    /// </summary>
    private static void Add(Entry e)
    {
        e.Index = All.Count;
        All.Add(e);
        ByKey[e.Key] = e;
        if (!ByPage.TryGetValue(e.Page, out var l))
        {
            l = new List<Entry>();
            ByPage[e.Page] = l;
        }
        l.Add(e);
    }
    /// <summary>
    /// Each yield return null hands control back until the caller advances the coroutine again.
    /// Every stage is wrapped in try/catch, so one failing prefab, item or recipe is reported
    /// through Plugin.Warn and skipped rather than ending the pass.
    /// </summary>
    internal static System.Collections.IEnumerator Build()
    {
        Building = true;
        Progress = 0f;
        // Reset stops the watch, so the first OverBudget call inside the prefab loop starts a
        // fresh slice.
        Clock.Reset();
        Clear();
        // Captured before the first yield; the later stages read these fields rather than the live
        // instances.
        _db = ObjectDB.instance;
        _scene = ZNetScene.instance;
        try { BuildBiomes(); }
        catch (Exception e) { Plugin.Warn($"Catalog (biomes): {e.Message}"); }
        Progress = 0.05f;
        yield return null;
        // The loop walks this copy, a fixed snapshot, even if the scene's own list changes between
        // frames.
        var prefabs = new List<GameObject>(_scene.m_prefabs);
        for (var i = 0; i < prefabs.Count; i++)
        {
            try { AddFromPrefab(prefabs[i]); }
            catch (Exception e) { Plugin.Warn($"Catalog (prefab {(prefabs[i] != null ? prefabs[i].name : "?")}): {e.Message}"); }
            // Example: with 1000 prefabs, i = 500 gives 0.05 + 0.35 * 500 / 1000 = 0.225. The
            // float factor makes the division floating-point, not integer.
            Progress = 0.05f + 0.35f * i / prefabs.Count;
            if (OverBudget()) yield return null;
        }
        yield return null;
        // Names of items that some enabled recipe produces. AddItem checks it to decide whether
        // Crafted applies, so it must be filled before the item loop.
        var craftable = new HashSet<string>(StringComparer.Ordinal);
        var recipes = new List<Recipe>(_db.m_recipes);
        foreach (var r in recipes)
            if (r != null && r.m_enabled && r.m_item != null && r.m_item.m_itemData?.m_shared != null)
                craftable.Add(r.m_item.m_itemData.m_shared.m_name);
        var items = new List<GameObject>(_db.m_items);
        for (var i = 0; i < items.Count; i++)
        {
            try { AddItem(items[i], craftable); }
            catch (Exception e) { Plugin.Warn($"Catalog (item {(items[i] != null ? items[i].name : "?")}): {e.Message}"); }
            Progress = 0.4f + 0.2f * i / items.Count;
            if (OverBudget()) yield return null;
        }
        yield return null;
        for (var i = 0; i < recipes.Count; i++)
        {
            try { AddRecipe(recipes[i]); }
            catch (Exception e) { Plugin.Warn($"Catalog (recipe): {e.Message}"); }
            Progress = 0.6f + 0.2f * i / recipes.Count;
            if (OverBudget()) yield return null;
        }
        yield return null;
        // Build menus live on the items' build-piece tables, so this walks the same item snapshot
        // a second time.
        for (var i = 0; i < items.Count; i++)
        {
            try { AddPiecesOf(items[i]); }
            catch (Exception e) { Plugin.Warn($"Catalog (pieces): {e.Message}"); }
            Progress = 0.8f + 0.17f * i / items.Count;
            if (OverBudget()) yield return null;
        }
        yield return null;
        // Events run after the prefab stage because BuildEvents looks spawned creatures up in
        // CreatureByPrefab to pick an icon.
        try { BuildPlaces(); }
        catch (Exception e) { Plugin.Warn($"Catalog (places): {e.Message}"); }
        try { BuildEvents(); }
        catch (Exception e) { Plugin.Warn($"Catalog (events): {e.Message}"); }
        try { BuildUqol(); }
        catch (Exception e) { Plugin.Warn($"Catalog (Ultimate QOL): {e.Message}"); }
        yield return null;
        // Building is still true here, which TryResolveSpawnBiomes needs while Ready is false. If
        // no spawn system is filled yet, nothing is merged and a later call can try again.
        try { TryResolveSpawnBiomes(); }
        catch (Exception e) { Plugin.Warn($"Catalog (creature biomes): {e.Message}"); }
        // Mod-name scanning is optional and budgeted too: each MoveNext runs until ResolveModNames
        // yields, and this coroutine then yields once for that slice.
        if (Cfg.ScanModNames.Value)
        {
            var names = ResolveModNames();
            while (names.MoveNext()) yield return null;
        }
        // Runs after the mod names are resolved; with scanning off, mod cards keep whatever
        // ModName they already carry.
        BuildModList();
        // Version, Ready and Building change only after every table and ModList are complete.
        Version++;
        Progress = 1f;
        Ready = true;
        Building = false;
        Plugin.Log($"Catalog ready: {All.Count} cards ({CountMods()} from mods).");
    }
    /// <summary>
    ///     Assembly -> human mod name for every loaded plugin EXCEPT this mod and Jotunn. Assemblies are taken from the
    ///     plugin instances (GetType().Assembly = the mod's main dll).
    /// </summary>
    private static Dictionary<System.Reflection.Assembly, string> PluginMap()
    {
        // Keyed by assembly; when several plugins share one assembly, the first one enumerated
        // gives the name.
        var map = new Dictionary<System.Reflection.Assembly, string>();
        try
        {
            foreach (var pair in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                var info = pair.Value;
                // Skips entries without an instance or metadata, the Jotunn plugin and this plugin
                // itself, comparing GUIDs without regard to case.
                if (info == null || info.Instance == null || info.Metadata == null ||
                    string.Equals(info.Metadata.GUID, "com.jotunn.jotunn", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(info.Metadata.GUID, Plugin.Guid, StringComparison.OrdinalIgnoreCase))
                    continue;
                var a = info.Instance.GetType().Assembly;
                // Uses the GUID when the plugin has no name; underscores become spaces for
                // display.
                if (!map.ContainsKey(a)) map[a] = (info.Metadata.Name ?? info.Metadata.GUID).Replace('_', ' ');
            }
        }
        catch { }
        return map;
    }
    // Names the mod behind each mod card from the assemblies of the components on its prefab.
    private static System.Collections.IEnumerator ResolveModNames()
    {
        // Built once per scan so every mod card is checked against the same map.
        var map = PluginMap();
        var n = 0;
        foreach (var e in All)
        {
            if (e.Mod)
            {
                try
                {
                    GameObject p = null;
                    // Item and recipe cards are looked up in ObjectDB and the scene kinds in
                    // ZNetScene. Other kinds, such as places, events and traits, find no prefab
                    // and keep their current ModName.
                    if (e.Kind == Kind.Item || e.Kind == Kind.Recipe) p = _db != null ? _db.GetItemPrefab(e.Prefab) : null;
                    else if (e.Kind == Kind.Creature || e.Kind == Kind.Trader || e.Kind == Kind.Nature || e.Kind == Kind.Piece) p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(e.Prefab) : null;
                    if (p != null)
                    {
                        // Every MonoBehaviour on the tree, not just the root - a wrapper component can be vanilla
                        // while the mod's scripts hang off children.
                        foreach (var b in p.GetComponentsInChildren<MonoBehaviour>(true))
                            if (b != null && map.TryGetValue(b.GetType().Assembly, out var modName)) { e.ModName = modName; break; }
                    }
                }
                catch { }
                // The counter limits clock checks to every 16th mod card, so a slice can only end
                // on those. Example: n = 16 gives 16 & 15 = 0 and checks; n = 17 gives 1 and does
                // not.
                if ((++n & 15) == 0 && OverBudget()) yield return null;
            }
        }
    }
    private static void BuildModList()
    {
        ModList.Clear();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < All.Count; i++)
            if (All[i].Mod && seen.Add(All[i].ModName)) ModList.Add(All[i].ModName);
        // Empty names sort after all named ones; the others compare by current culture, ignoring
        // case. Example: "", "beta", "Alpha" becomes "Alpha", "beta", "".
        ModList.Sort((a, b) => a.Length == 0 ? (b.Length == 0 ? 0 : 1) : b.Length == 0 ? -1 : string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase));
    }
    internal static void Abort()
    {
        // Only the Building flag is cleared here; card tables, Ready and Progress are not touched.
        Building = false;
    }
    private static int CountMods()
    {
        var n = 0;
        for (var i = 0; i < All.Count; i++)
            if (All[i].Mod) n++;
        return n;
    }
    private static void BuildBiomes()
    {
        // Enum.GetValues returns the values in ascending numeric order, so the biome cards follow
        // that order in All.
        foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
            switch (biome)
            {
                // None and the two combined masks are not single biomes, so they get no card;
                // every other enum value becomes a biome card.
                case Heightmap.Biome.None:
                case Heightmap.Biome.All:
                case Heightmap.Biome.All & ~Heightmap.Biome.Ocean:
                    break;
                default:
                    var name = biome.ToString();
                    // The colour's byte channels are divided by 255 to map 0..255 onto the 0..1
                    // range Color uses.
                    var c32 = Heightmap.GetBiomeColor(biome);
                    var biomeEntry = new Entry
                    {
                        Kind = Kind.Biome,
                        Key = "biome:" + name,
                        Page = "biomes",
                        Token = "$biome_" + name.ToLowerInvariant(),
                        Prefab = name,
                        Biome = biome,
                        Applicable = St.Seen, // visiting gates everything
                        Gate = St.Seen,
                        Tint = new Color(c32.r / 255f, c32.g / 255f, c32.b / 255f, 1f),
                        Emblem = true
                    };
                    // Biomes with a typical item in Art.BiomeItem show that item's icon; the
                    // others get no IconFn here.
                    if (Art.BiomeItem.TryGetValue(name, out var typical))
                        biomeEntry.IconFn = () => GameAccess.ItemIcon(typical);
                    Add(biomeEntry);
                    BiomeByName[name] = biomeEntry;
                    break;
            }
    }
    /// <summary>
    /// Sorts a scene prefab into one card kind. Characters come first, with players skipped and
    /// characters that also trade filed as traders; then plain traders; then pickables. Prefabs
    /// with none of these components are ignored.
    /// </summary>
    private static void AddFromPrefab(GameObject go)
    {
        if (go == null) return;
        var ch = go.GetComponent<Character>();
        if (ch != null)
        {
            if (go.GetComponent<Player>() != null) return;
            var t = go.GetComponent<Trader>();
            if (t != null) { AddTrader(go, t); return; }
            AddCreature(go, ch);
            return;
        }
        var trader = go.GetComponent<Trader>();
        if (trader != null) { AddTrader(go, trader); return; }
        var pick = go.GetComponent<Pickable>();
        if (pick != null) AddNature(go, pick);
    }
    // A card found under several prefab names (Wraith and WraithNoChest share the token): the prefab joins the first card.
    private static void AddPrefab(Entry e, string prefab)
    {
        // A linear scan; a prefab already listed leaves the array unchanged. Otherwise the array
        // grows by one and the new name goes last. Callers must have set Prefabs, since it is read
        // here.
        foreach (var p in e.Prefabs)
            if (p == prefab) return;
        var prefabs = e.Prefabs;
        Array.Resize(ref prefabs, prefabs.Length + 1);
        prefabs[prefabs.Length - 1] = prefab;
        e.Prefabs = prefabs;
    }
    private static void AddCreature(GameObject go, Character c)
    {
        // Training dummies and the player-side factions are not carded as creatures.
        var f = c.m_faction;
        if (f == Character.Faction.TrainingDummy || f == Character.Faction.Players || f == Character.Faction.PlayerSpawned) return;
        var token = c.m_name;
        if (string.IsNullOrEmpty(token)) return;
        var prefab = go.name;
        // The same token as an earlier creature adds this prefab to that card and makes no new
        // one, so the trophies and traits come from the first prefab only.
        if (CreatureByToken.TryGetValue(token, out var existing))
        {
            AddPrefab(existing, prefab);
            CreatureByPrefab[prefab] = existing;
            return;
        }
        var boss = c.m_boss;
        // Bosses get their own page; the rest split into wildlife for the AnimalsVeg faction and
        // monsters for every other faction.
        var e = new Entry
        {
            Kind = Kind.Creature,
            Key = "creature:" + token,
            Page = boss ? "bosses" : "creatures",
            Sub = boss ? "sub_bosses" : f == Character.Faction.AnimalsVeg ? "sub_wildlife" : "sub_monsters",
            Token = token,
            Prefab = prefab,
            Prefabs = new[] { prefab },
            Boss = boss,
            Mod = Baseline.ModPrefab(prefab),
            Gate = St.Seen,
            Applicable = St.Seen | St.Defeated
        };
        // Only prefab names listed in BossBiomes get an altar biome and the altar states; m_boss
        // alone sets just the page and sub-page.
        if (BossBiomes.TryGetValue(prefab, out var home))
        {
            e.Biome = home;
            e.Applicable |= St.Altar | St.Summoned | St.PowerUsed;
            // Every listed boss except Fader can also earn Vegvisir.
            if (prefab != "Fader") e.Applicable |= St.Vegvisir;
        }
        var trophyPrefabs = new List<string>();
        var trophyTokens = new List<string>();
        // The drop list is read by field name through RF and treated as a plain IList, so each
        // drop's prefab is also read by name.
        var drops = RF.Obj(go.GetComponent<CharacterDrop>(), "m_drops") as System.Collections.IList;
        if (drops != null)
            for (var i = 0; i < drops.Count; i++)
            {
                var pf = RF.Obj(drops[i], "m_prefab") as GameObject;
                var idr = pf != null ? pf.GetComponent<ItemDrop>() : null;
                // Only drops whose item type is Trophy count; the first trophy found becomes the
                // card's icon.
                if (idr != null && idr.m_itemData?.m_shared != null && idr.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    trophyPrefabs.Add(pf.name);
                    trophyTokens.Add(idr.m_itemData.m_shared.m_name);
                }
            }
        if (trophyPrefabs.Count > 0)
        {
            e.TrophyPrefabs = trophyPrefabs.ToArray();
            e.TrophyTokens = trophyTokens.ToArray();
            e.Applicable |= St.Trophy;
            // Copied to a local so the lambda captures the name, not the list.
            var first = trophyPrefabs[0];
            e.IconFn = () => GameAccess.ItemIcon(first);
        }
        var tameable = go.GetComponent<Tameable>();
        if (tameable != null)
        {
            e.Applicable |= St.Tamed;
            // Ridden applies only when the Tameable has a saddle item set.
            if (RF.Obj(tameable, "m_saddleItem") != null) e.Applicable |= St.Ridden;
        }
        if (go.GetComponent<Procreation>() != null) e.Applicable |= St.Bred;
        Add(e);
        CreatureByToken[token] = e;
        CreatureByPrefab[prefab] = e;
    }
    private static void AddTrader(GameObject go, Trader trader)
    {
        var token = trader.m_name;
        // Traders are keyed by token; a later prefab with the same token is dropped without
        // joining the first card.
        if (string.IsNullOrEmpty(token) || TraderByToken.ContainsKey(token)) return;
        var e = new Entry
        {
            Kind = Kind.Trader,
            Key = "trader:" + token,
            Page = "traders",
            Token = token,
            Prefab = go.name,
            Mod = Baseline.ModPrefab(go.name),
            Gate = St.Met,
            Applicable = St.Met,
            Emblem = true,
            Tint = new Color(0.62f, 0.46f, 0.2f, 1f)
        };
        var traderPrefab = go.name;
        // The icon is looked up from the prefab name each time the card asks for it.
        e.IconFn = () => Art.TraderIcon(traderPrefab);
        Add(e);
        TraderByToken[token] = e;
    }
    private static void AddNature(GameObject go, Pickable pick)
    {
        // A pickable whose item prefab is missing, or has no ItemDrop or shared data, gets no
        // card.
        var itemPrefab = RF.Obj(pick, "m_itemPrefab") as GameObject;
        if (itemPrefab == null) return;
        var idr = itemPrefab.GetComponent<ItemDrop>();
        if (idr == null || idr.m_itemData?.m_shared == null) return;
        var prefab = go.name;
        // Cards are unique by pickable prefab, so different pickables yielding the same item each
        // get a card; NatureByToken keeps only the first per token.
        if (NatureByPrefab.ContainsKey(prefab)) return;
        // When set, the pickable's override name replaces the item's token.
        var over = RF.Get<string>(pick, "m_overrideName", "");
        var e = new Entry
        {
            Kind = Kind.Nature,
            Key = "nature:" + prefab,
            Page = "nature",
            Token = string.IsNullOrEmpty(over) ? idr.m_itemData.m_shared.m_name : over,
            Prefab = prefab,
            Mod = Baseline.ModPrefab(prefab),
            Gate = St.Picked,
            Applicable = St.Picked
        };
        var itemPrefabName = itemPrefab.name;
        e.IconFn = () => GameAccess.ItemIcon(itemPrefabName);
        Add(e);
        NatureByPrefab[prefab] = e;
        if (!NatureByToken.ContainsKey(e.Token)) NatureByToken[e.Token] = e;
    }
    private static void AddItem(GameObject go, HashSet<string> craftable)
    {
        // Skips items with no display name, of type None or Customization, or without any icon.
        if (go == null) return;
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null) return;
        var sh = drop.m_itemData.m_shared;
        if (sh == null || string.IsNullOrEmpty(sh.m_name)) return;
        var t = sh.m_itemType;
        if (t == ItemDrop.ItemData.ItemType.None || t == ItemDrop.ItemData.ItemType.Customization) return;
        if (GameAccess.FirstIcon(sh) == null) return;
        var prefab = go.name;
        // A later prefab with a token already seen only maps to the first card; that card's Key
        // stays built from the first prefab.
        if (ItemByToken.TryGetValue(sh.m_name, out var existing))
        {
            ItemByPrefab[prefab] = existing;
            return;
        }
        ItemPage(sh, out var page, out var sub);
        var e = new Entry
        {
            Kind = Kind.Item,
            Key = "item:" + prefab,
            Page = page,
            Sub = sub,
            Token = sh.m_name,
            Prefab = prefab,
            Mod = Baseline.ModItem(prefab),
            Gate = St.Obtained,
            Applicable = St.Obtained
        };
        // Trophies never get Crafted, even when some recipe yields one.
        if (craftable.Contains(sh.m_name) && t != ItemDrop.ItemData.ItemType.Trophy) e.Applicable |= St.Crafted;
        // Maxed applies only to equipment whose maximum quality is above 1.
        if (page == "equipment" && sh.m_maxQuality > 1) e.Applicable |= St.Maxed;
        // Only consumables with a food, stamina or eitr value get Consumed; potions without them
        // do not.
        if (t == ItemDrop.ItemData.ItemType.Consumable)
            if (sh.m_food > 0 || sh.m_foodStamina > 0 || sh.m_foodEitr > 0) e.Applicable |= St.Consumed;
        var shared = sh;
        e.IconFn = () => GameAccess.FirstIcon(shared);
        Add(e);
        ItemByToken[sh.m_name] = e;
        ItemByPrefab[prefab] = e;
    }
    /// <summary>
    /// Maps an item type to a page and sub-page. Consumables split three ways: any food value makes
    /// food, else a consume status effect makes a potion, else they land in materials. Example:
    /// m_food 0 with m_foodStamina 20 gives food and sub_food. Types not listed fall to materials
    /// and sub_misc.
    /// </summary>
    private static void ItemPage(ItemDrop.ItemData.SharedData sh, out string page, out string sub)
    {
        switch (sh.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Trophy:
                page = "trophies";
                sub = "";
                break;
            case ItemDrop.ItemData.ItemType.Fish:
                page = "fish";
                sub = "";
                break;
            case ItemDrop.ItemData.ItemType.Consumable:
                if (sh.m_food > 0 || sh.m_foodStamina > 0 || sh.m_foodEitr > 0) { page = "food"; sub = "sub_food"; }
                else if (sh.m_consumeStatusEffect != null) { page = "food"; sub = "sub_potions"; }
                else { page = "materials"; sub = "sub_misc"; }
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                page = "equipment";
                sub = "sub_weapons";
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                page = "equipment";
                sub = "sub_shields";
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
                page = "equipment";
                sub = "sub_armor";
                break;
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                page = "equipment";
                sub = "sub_tools";
                break;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                page = "equipment";
                sub = "sub_utility";
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                page = "equipment";
                sub = "sub_ammo";
                break;
            case ItemDrop.ItemData.ItemType.Material:
                page = "materials";
                sub = "sub_materials";
                break;
            default:
                page = "materials";
                sub = "sub_misc";
                break;
        }
    }
    private static void AddRecipe(Recipe r)
    {
        // Disabled recipes and those without a usable result item are skipped.
        if (r == null || !r.m_enabled || r.m_item == null || r.m_item.m_itemData == null) return;
        var sh = r.m_item.m_itemData.m_shared;
        if (sh == null || string.IsNullOrEmpty(sh.m_name) || GameAccess.FirstIcon(sh) == null) return;
        var prefab = r.m_item.gameObject.name;
        // The recipe asset name forms the key, and a recipe with no name uses its result prefab's
        // name. A key already present is dropped, so two unnamed recipes for one item make a
        // single card.
        var rname = string.IsNullOrEmpty(r.name) ? prefab : r.name;
        if (ByKey.ContainsKey("recipe:" + rname)) return;
        // The sub-page is the crafting station's token, or sub_hands when no station is set.
        var e = new Entry
        {
            Kind = Kind.Recipe,
            Key = "recipe:" + rname,
            Page = "recipes",
            Sub = r.m_craftingStation != null && !string.IsNullOrEmpty(r.m_craftingStation.m_name) ? r.m_craftingStation.m_name : "sub_hands",
            Token = sh.m_name,
            Prefab = prefab,
            Mod = Baseline.ModItem(prefab),
            StationMin = r.m_minStationLevel,
            Gate = St.Learned,
            Applicable = St.Crafted | St.Learned | St.Ingredients
        };
        var resTok = new List<string>();
        var resAmt = new List<int>();
        // Ingredient tokens and amounts stay index-aligned: a requirement that cannot be resolved
        // is left out of both lists.
        if (r.m_resources != null)
            for (var i = 0; i < r.m_resources.Length; i++)
            {
                var rq = r.m_resources[i];
                if (rq == null || rq.m_resItem == null || rq.m_resItem.m_itemData?.m_shared == null) continue;
                resTok.Add(rq.m_resItem.m_itemData.m_shared.m_name);
                resAmt.Add(rq.m_amount);
            }
        e.ResTokens = resTok.ToArray();
        e.ResAmounts = resAmt.ToArray();
        var shared = sh;
        e.IconFn = () => GameAccess.FirstIcon(shared);
        Add(e);
        // RecipeByPrefab keeps the first recipe card per result prefab; any other recipe for that
        // prefab is reachable only through All, ByKey and its page.
        if (!RecipeByPrefab.ContainsKey(prefab)) RecipeByPrefab[prefab] = e;
    }
    // Ingredient names for a Piece's m_resources.
    private static string[] PieceMaterials(Piece pc)
    {
        // Returns null when the piece has no resource array, and an empty array when it has one
        // but no entry resolves.
        if (pc == null || pc.m_resources == null) return null;
        var list = new List<string>(pc.m_resources.Length);
        for (var i = 0; i < pc.m_resources.Length; i++)
        {
            var rq = pc.m_resources[i];
            if (rq == null || rq.m_resItem == null || rq.m_resItem.m_itemData?.m_shared == null) continue;
            list.Add(rq.m_resItem.m_itemData.m_shared.m_name);
        }
        return list.ToArray();
    }
    // Every piece a build menu offers, in menu order. First registration of a prefab name wins - several items can share a menu.
    private static void AddPiecesOf(GameObject itemGo)
    {
        if (itemGo == null) return;
        var drop = itemGo.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData?.m_shared == null) return;
        var table = drop.m_itemData.m_shared.m_buildPieces;
        if (table == null || table.m_pieces == null) return;
        // Pieces are added in table order, which keeps the build menu's order in All and on the
        // page.
        for (var i = 0; i < table.m_pieces.Count; i++)
        {
            var go = table.m_pieces[i];
            var pc = go != null ? go.GetComponent<Piece>() : null;
            // Disabled pieces and the repair and remove tools are not carded.
            if (pc == null || !pc.m_enabled || pc.m_repairPiece || pc.m_removePiece) continue;
            if (string.IsNullOrEmpty(pc.m_name)) continue;
            var prefab = go.name;
            if (PieceByPrefab.ContainsKey(prefab)) continue;
            // The sub-page is the piece category name, lowercased, with a pc_ prefix.
            var e = new Entry
            {
                Kind = Kind.Piece,
                Key = "piece:" + prefab,
                Page = "pieces",
                Sub = "pc_" + pc.m_category.ToString().ToLowerInvariant(),
                Token = pc.m_name,
                Prefab = prefab,
                Mod = Baseline.ModPrefab(prefab),
                Gate = St.Unlocked,
                Applicable = St.Built | St.Unlocked,
                PieceRes = PieceMaterials(pc)
            };
            var piece = pc;
            // The icon is read from the piece each time the card asks for it, not copied now.
            e.IconFn = () => piece.m_icon;
            Add(e);
            PieceByPrefab[prefab] = e;
            if (!PieceByToken.ContainsKey(e.Token)) PieceByToken[e.Token] = e;
        }
    }
    // Ultimate QOL pieces and trait cards: only with UQOL loaded. A piece already carded from a build menu is reused.
    private static readonly string[] UqolPieces =
    {
        "Cynotix_UQ_DemisterPost", "Cynotix_UQ_FishingNet", "Cynotix_UQ_FishingNet_Hard", "Cynotix_UQ_FishingNet_Nordic",
        "Cynotix_UQ_FishingNet_Charred", "Cynotix_UQ_Drawer_Wood", "Cynotix_UQ_Drawer_FineWood", "Cynotix_UQ_Drawer_Stone",
        "Cynotix_UQ_Drawer_BlackMetal", "Cynotix_UQ_Drawer_Marble", "Cynotix_UQ_Drawer_Grausten", "UQOL_UltimateStone"
    };
    private static void BuildUqol()
    {
        // Does nothing unless the integration reports the mod installed; a listed prefab missing
        // from the scene, or without a Piece, is skipped.
        if (!Integration.UqolInstalled) return;
        var mod = UqolData.ModName;
        for (var i = 0; i < UqolPieces.Length; i++)
        {
            var name = UqolPieces[i];
            var go = _scene != null ? _scene.GetPrefab(name) : null;
            var pc = go != null ? go.GetComponent<Piece>() : null;
            if (pc == null) continue;
            // A piece not already carded from a build menu gets a card built as in AddPiecesOf,
            // but without the Baseline mod check, since Mod is set right after for every listed
            // piece.
            if (!PieceByPrefab.TryGetValue(name, out var e))
            {
                if (string.IsNullOrEmpty(pc.m_name)) continue;
                e = new Entry
                {
                    Kind = Kind.Piece,
                    Key = "piece:" + name,
                    Page = "pieces",
                    Sub = "pc_" + pc.m_category.ToString().ToLowerInvariant(),
                    Token = pc.m_name,
                    Prefab = name,
                    Gate = St.Unlocked,
                    Applicable = St.Built | St.Unlocked,
                    PieceRes = PieceMaterials(pc)
                };
                var piece = pc;
                e.IconFn = () => piece.m_icon;
                Add(e);
                PieceByPrefab[name] = e;
                if (!PieceByToken.ContainsKey(e.Token)) PieceByToken[e.Token] = e;
            }
            e.Mod = true;                            // constant filter - independent of which card won the dedup
            e.ModName = mod;
            var live = pc;
            e.NameFn = () => GameAccess.Localize(live.m_name); // resolved fresh when the card is drawn, never cached
        }
        // Trait cards t1..TraitCount and e1..ElementCount are added only when the data reports
        // traits. Example: TraitCount 3 and ElementCount 2 give keys uqtrait:t1 to uqtrait:t3,
        // then uqtrait:e1 and uqtrait:e2.
        if (!UqolData.HasTraits) return;
        for (var i = 1; i <= UqolData.TraitCount; i++) AddTrait("t", i, mod);
        for (var i = 1; i <= UqolData.ElementCount; i++) AddTrait("e", i, mod);
        HasTraitCards = true;
    }
    // Trait cards: no object behind them.
    private static void AddTrait(string kind, int n, string mod)
    {
        // Example: kind "t" with n 2 gives tag ci_tag_t2, help key ci_t2_help and card key
        // uqtrait:t2.
        var tag = "ci_tag_" + kind + n;
        var help = "ci_" + kind + n + "_help";
        var isTrait = kind == "t";
        // The tag serves as both token and prefab; the name falls back to the raw tag when no text
        // is found for it.
        Add(new Entry
        {
            Kind = Kind.Trait,
            Key = "uqtrait:" + kind + n,
            Page = "traits",
            Sub = isTrait ? "sub_trait" : "sub_infusion",
            Token = tag,
            Prefab = tag,
            Mod = true,
            ModName = mod,
            Gate = St.Seen,
            Applicable = St.Seen | St.Defeated,
            Emblem = true,
            Tint = UqolData.ColorOf(help),
            NameFn = () => UqolData.Text(tag) ?? tag,
            DescFn = () => UqolData.Explain(help)
        });
    }
    private static void BuildPlaces()
    {
        var zs = ZoneSystem.instance;
        // Without the zone system's location list, no place cards are made.
        if (zs == null || zs.m_locations == null) return;
        for (var i = 0; i < zs.m_locations.Count; i++)
        {
            var zl = zs.m_locations[i];
            // Disabled and zero-quantity locations, and those without a prefab name, are skipped.
            if (zl == null || !zl.m_enable || zl.m_quantity <= 0 || string.IsNullOrEmpty(zl.m_prefabName)) continue;
            var prefab = zl.m_prefabName;
            if (PlaceByPrefab.ContainsKey(prefab)) continue;
            // Strips a trailing number, with an optional underscore or space before it, so
            // numbered variants share a group. Example: Crypt2 and Crypt_3 both give Crypt. A name
            // made only of digits strips to empty and keeps itself as the group.
            var group = Regex.Replace(prefab, "[_ ]?[0-9]+$", "");
            if (group.Length == 0) group = prefab;
            // A later variant joins its group's card: its prefab is appended, its biome bits are
            // OR-ed in, and it gets its own place key. Sub and Tint stay as set for the first
            // variant.
            if (PlaceByGroup.TryGetValue(group, out var e))
            {
                AddPrefab(e, prefab);
                e.Biome |= zl.m_biome;
                PlaceByPrefab[prefab] = e;
                ByKey["place:" + prefab] = e;
                continue;
            }
            // The token is built from the group name, and the group is also kept as Fallback.
            e = new Entry
            {
                Kind = Kind.Place,
                Key = "place:" + prefab,
                Page = "places",
                Token = "$location_" + group.ToLowerInvariant(),
                Prefab = prefab,
                Prefabs = new[] { prefab },
                Fallback = group,
                Biome = zl.m_biome,
                Sub = BiomeSub(zl.m_biome), // mixed-biome locations file under the first biome they hold
                Mod = Baseline.ModLocation(prefab),
                Gate = St.Seen,
                Applicable = St.Seen
            };
            Tint(e);
            e.Emblem = true;
            var locName = prefab;
            // Falls back to a generic map pin when Art has no icon for this location.
            e.IconFn = () => Art.LocationIcon(locName) ?? Art.PinIcon(Minimap.PinType.Icon3);
            Add(e);
            PlaceByPrefab[prefab] = e;
            PlaceByGroup[group] = e;
        }
    }
    private static void BuildEvents()
    {
        var r = RandEventSystem.instance;
        if (r == null || r.m_events == null) return;
        for (var i = 0; i < r.m_events.Count; i++)
        {
            var ev = r.m_events[i];
            // Disabled and developer-disabled events are skipped, as is a repeat of an event name
            // already carded.
            if (ev == null || string.IsNullOrEmpty(ev.m_name) || !ev.m_enabled || ev.m_devDisabled) continue;
            if (EventByName.ContainsKey(ev.m_name)) continue;
            // The start message serves as the token when set, else a token is built from the event
            // name; the end message is kept separately.
            var e = new Entry
            {
                Kind = Kind.Event,
                Key = "event:" + ev.m_name,
                Page = "events",
                Token = !string.IsNullOrEmpty(ev.m_startMessage) ? ev.m_startMessage : "$event_" + ev.m_name.ToLowerInvariant(),
                EndToken = ev.m_endMessage,
                Prefab = ev.m_name,
                Biome = ev.m_biome,
                Sub = BiomeSub(ev.m_biome),
                Mod = Baseline.ModEvent(ev.m_name),
                Gate = St.Seen,
                Applicable = St.Seen
            };
            Tint(e);
            e.Emblem = true;
            // Icon: the first spawned creature's trophy - the enemy itself; a pin is the fallback.
            string trophy = null;
            try
            {
                if (ev.m_spawn != null)
                    foreach (var sp in ev.m_spawn)
                    {
                        // Takes the first spawn entry whose prefab is a carded creature with a
                        // trophy; spawns of uncarded or trophyless creatures are passed over.
                        if (sp == null || sp.m_prefab == null || !CreatureByPrefab.TryGetValue(sp.m_prefab.name, out var ce) || ce.TrophyPrefabs == null || ce.TrophyPrefabs.Length == 0) continue;
                        trophy = ce.TrophyPrefabs[0];
                        break;
                    }
            }
            catch { }
            // The lambda captures trophy, whose value is final by this point.
            if (trophy != null)
                e.IconFn = () => GameAccess.ItemIcon(trophy);
            else
                e.IconFn = () => Art.PinIcon(Minimap.PinType.RandomEvent);
            Add(e);
            EventByName[ev.m_name] = e;
        }
    }
    // Sub-page for a biome mask: the first single biome it holds, else "other".
    private static string BiomeSub(Heightmap.Biome mask)
    {
        foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
            switch (b)
            {
                case Heightmap.Biome.None:
                case Heightmap.Biome.All:
                case Heightmap.Biome.All & ~Heightmap.Biome.Ocean:
                    break;
                default:
                    if ((mask & b) != Heightmap.Biome.None) return "$biome_" + b.ToString().ToLowerInvariant();
                    break;
            }
        return "sub_other";
    }
    /// <summary>
    /// Same walk as BiomeSub: the first single biome in the card's mask supplies the colour, scaled
    /// from 0..255 to 0..1. A mask holding none gets a fixed neutral brown.
    /// </summary>
    private static void Tint(Entry e)
    {
        foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
            switch (b)
            {
                case Heightmap.Biome.None:
                case Heightmap.Biome.All:
                case Heightmap.Biome.All & ~Heightmap.Biome.Ocean:
                    break;
                default:
                    if ((e.Biome & b) != Heightmap.Biome.None)
                    {
                        var c = Heightmap.GetBiomeColor(b);
                        e.Tint = new Color(c.r / 255f, c.g / 255f, c.b / 255f, 1f);
                        return;
                    }
                    break;
            }
        e.Tint = new Color(0.45f, 0.4f, 0.32f, 1f);
    }
    // Creature biomes derived from the world's spawn systems (bosses keep their altar biome; disabled spawns skipped).
    internal static void TryResolveSpawnBiomes()
    {
        // Does nothing once resolved, and does nothing unless a catalog is built or being built.
        if (_spawnResolved || !Ready && !Building) return;
        // SpawnSystem's instance list is a private static.
        if (!(RF.Static(typeof(SpawnSystem), "m_instances") is List<SpawnSystem> instances)) return;
        for (var s = 0; s < instances.Count; s++)
        {
            var sys = instances[s];
            // An empty list means this system has not filled its spawn data yet - only a non-empty one resolves,
            // otherwise a later call tries again.
            var lists = sys != null ? RF.Obj(sys, "m_spawnLists") as System.Collections.IList : null;
            if (lists == null || lists.Count == 0) continue;
            for (var l = 0; l < lists.Count; l++)
            {
                var spawners = RF.Obj(lists[l], "m_spawners") as System.Collections.IList;
                if (spawners == null) continue;
                for (var i = 0; i < spawners.Count; i++)
                {
                    var sp = spawners[i];
                    var prefab = RF.Obj(sp, "m_prefab") as GameObject;
                    // Spawners without a prefab and disabled spawners add no biome.
                    if (prefab == null || !RF.Get(sp, "m_enabled", true)) continue;
                    // Biome bits are only OR-ed in, never removed, so a creature seen in several
                    // spawners gains every biome and an altar biome set earlier stays.
                    if (CreatureByPrefab.TryGetValue(prefab.name, out var e)) e.Biome |= RF.Get(sp, "m_biome", Heightmap.Biome.None);
                }
            }
            // Resolution ends on the first spawn system with non-empty spawn lists; any later
            // systems in the list are not read.
            _spawnResolved = true;
            Version++; // biome filters and cards can refresh
            return;
        }
    }
}
