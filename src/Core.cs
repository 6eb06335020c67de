/*
 * Discovers what the player has found in the world and evaluates each catalog card against it.
 * Names resolves and caches the display text of a card, and drops the cache when the translation
 * version changes. Discovery.Tick runs every frame. It builds the catalog a few seconds after a
 * player appears, observes the surroundings once a second and records findings in Store, then
 * sweeps Catalog.All in slices and updates each entry's Done marks. Observation and the game's
 * event hooks call MarkChanged, which pulls the next sweep forward. Journal entries and
 * notifications are only issued once Primed is set by a completed pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SteamAD
{
    // === Text of a card ===================================================
    //
    // Names and descriptions are cached per translation version, so a language change
    // resolves them again.
    //
    internal static class Names
    {
        /// <summary>
        /// A cached name is reused only while its version matches and it is not null. Otherwise it
        /// tries NameFn first (an exception counts as no name), then the game token, then a
        /// humanized Fallback or Prefab, and last the raw token. It also stores a lower-case
        /// SortName and stamps the version.
        /// </summary>
        internal static string Of(Entry e)
        {
            if (e.NameVersion == Translation.Version && e.Name != null) return e.Name;
            string nm = null;
            if (e.NameFn != null) { try { nm = e.NameFn(); } catch { nm = null; } }
            if (nm == null)
            {
                if (!GameAccess.TryName(e.Token, out nm) || string.IsNullOrEmpty(nm))
                    nm = GameAccess.Humanize(e.Fallback ?? e.Prefab);
            }
            // Ensures Name is never null after this, which keeps the cache check at the top valid.
            if (string.IsNullOrEmpty(nm)) nm = e.Token ?? "";
            e.Name = nm; e.SortName = nm.ToLowerInvariant(); e.NameVersion = Translation.Version;
            return nm;
        }

        /// <summary>
        /// Entries without a DescFn always get "" and cache nothing. A DescFn that throws or
        /// returns null caches "" for this translation version.
        /// </summary>
        internal static string Desc(Entry e)
        {
            if (e.DescFn == null) return "";
            if (e.DescVersion == Translation.Version && e.Desc != null) return e.Desc;
            string d = null;
            try { d = e.DescFn(); } catch { }
            e.Desc = d ?? ""; e.DescVersion = Translation.Version;
            return e.Desc;
        }

        internal static string Sub(Entry e)
        {
            if (string.IsNullOrEmpty(e.Sub)) return "";
            if (e.SubVersion == Translation.Version && e.SubName != null) return e.SubName;
            string s;
            // A leading '$' marks a game token, with the humanized name after the '$' as fallback.
            // Otherwise a known translation key is translated, a "pc_" prefix is stripped before
            // humanizing, and any other text is shown as it stands.
            if (e.Sub[0] == '$') s = GameAccess.Name(e.Sub, GameAccess.Humanize(e.Sub.TrimStart('$')));
            else if (Translation.Has(e.Sub)) s = Translation.T(e.Sub);
            else s = e.Sub.StartsWith("pc_", StringComparison.Ordinal) ? GameAccess.Humanize(e.Sub.Substring(3)) : e.Sub;
            e.SubName = s; e.SubVersion = Translation.Version;
            return s;
        }

        /// <summary>
        /// IconTried makes sure IconFn is called at most once per entry, so an icon that resolves
        /// to null or throws is not asked for again every frame.
        /// </summary>
        internal static Sprite IconOf(Entry e)
        {
            if (e.Icon != null) return e.Icon;
            if (e.IconTried) return null;          // asked once
            e.IconTried = true;
            try { if (e.IconFn != null) e.Icon = e.IconFn(); } catch { }
            return e.Icon;
        }

        /// <summary>
        /// Thin wrapper kept next to the other text lookups.
        /// </summary>
        internal static string Token(string token, string fallback) { return GameAccess.Name(token, fallback); }
    }

    // === Discovery, evaluation, and the local state ======================
    //
    // The catalog is built a few seconds after the player spawns; after that the world
    // is observed once a second and the entries are evaluated in slices of 500 per tick.
    // Nothing notifies until the first full pass is done, so what was earned before
    // counts as earned without firing.
    //
    internal static class Discovery
    {
        // Marks are drawn straight off Entry.Done; this counts how often they change so
        // the grid knows when it has to re-sort.
        internal static int StateVersion;
        /// <summary>
        /// Becomes true when a full pass finishes; passes before that set Done marks silently, so
        /// anything earned earlier counts without firing.
        /// </summary>
        internal static bool Primed;
        internal static readonly List<Trader> Traders = new List<Trader>();

        /// <summary>
        /// Timers for the next observation, next pass and next spawn-biome attempt, all on
        /// Time.unscaledTime.
        /// </summary>
        private static float _nextObserve;
        private static float _nextEval;
        private static float _nextSpawnResolve;
        /// <summary>
        /// Spawn time of the current player; the catalog build waits StartDelay seconds after it.
        /// </summary>
        private static float _spawnedAt;
        private const float StartDelay = 6.0f;
        /// <summary>
        /// Index of the next entry to evaluate, or -1 when no pass is running.
        /// </summary>
        private static int _evalPos = -1;
        /// <summary>
        /// Catalog version seen when the last pass started; a mismatch clears the entry caches and
        /// unprimes.
        /// </summary>
        private static int _catalogVersion = -1;
        /// <summary>
        /// Set when any entry's Done changes during the current pass; checked when the pass ends to
        /// decide whether StateVersion moves.
        /// </summary>
        private static bool _changedInPass;
        private static Player _lastPlayer;
        /// <summary>
        /// Guards against starting a second build coroutine while one is running.
        /// </summary>
        private static bool _building;
        /// <summary>
        /// Game time of the previous observation, used for sailing time; 0 means none yet in this
        /// world.
        /// </summary>
        private static float _lastObserveTime;
        /// <summary>
        /// Reflection handle for Location's static list of all locations, looked up once.
        /// </summary>
        private static FieldInfo _allLocationsField;
        /// <summary>
        /// Character instance id to its creature card. A null value is cached too, so a character
        /// with no card is looked up only once.
        /// </summary>
        private static readonly Dictionary<int, Entry> _charEntry = new Dictionary<int, Entry>();

        internal static bool Waiting
        {
            // True while in a world whose catalog has not been built yet.
            get { return _lastPlayer != null && Player.m_localPlayer != null && !Catalog.CurrentForWorld; }
        }

        // ---------------------------------------------------------------- tick

        internal static void Tick()
        {
            // Returns early after handling exit when there is no player. Otherwise it syncs Store,
            // starts the build, resolves spawn biomes, observes, starts or continues a pass, and
            // flushes Store.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // _lastPlayer is only non-null while in a world, so this runs once per exit. Compared
                // as an object: the player that left is destroyed, and Unity's == calls it null.
                if ((object)_lastPlayer != null) LeaveWorld();
                return;
            }
            // Unscaled time, so these timers do not follow the game's time scale.
            float now = Time.unscaledTime;
            // A different Player object restarts the silent priming pass, with the first sweep 3 s
            // later.
            if (!ReferenceEquals(player, _lastPlayer))
            {
                _lastPlayer = player;
                _spawnedAt = now;
                Primed = false;
                _evalPos = -1;
                _nextEval = now + 3f;
            }
            Store.Sync(player);
            // The build starts only 6 s after spawn, when the catalog is neither current nor
            // building and nothing else is building it.
            if (now - _spawnedAt >= StartDelay && !Catalog.CurrentForWorld && !Catalog.Building && !_building &&
                Catalog.CanBuild && Plugin.Instance != null)
            {
                _building = true;
                Plugin.Instance.StartCoroutine(BuildCatalog());
            }
            // Observation and evaluation need a catalog that matches this world.
            if (!Catalog.CurrentForWorld) return;
            // Retried every 5 s until resolved; an exception is warned about once under the
            // "spawn" key.
            if (!Catalog.SpawnResolved && now >= _nextSpawnResolve)
            {
                _nextSpawnResolve = now + 5f;
                try { Catalog.TryResolveSpawnBiomes(); }
                catch (Exception ex) { Plugin.WarnOnce("spawn", ex.Message); }
            }
            if (now >= _nextObserve)
            {
                _nextObserve = now + 1f;
                try { Observe(player); }
                catch (Exception ex) { Plugin.WarnOnce("observe", ex.Message); }
            }
            // A new pass starts only when none is running. The interval is 0.5 s before priming
            // and 2.5 s after, but MarkChanged zeroes it so a change is swept on the next tick.
            if (_evalPos < 0 && now >= _nextEval)
            {
                _nextEval = now + (Primed ? 2.5f : 0.5f);
                PlayerView.Refresh(player);
                // A rebuilt catalog makes the caches keyed on old entries stale, and unpriming
                // keeps the new catalog's first pass quiet.
                if (_catalogVersion != Catalog.Version)
                {
                    _catalogVersion = Catalog.Version;
                    Primed = false;
                    _locPrefab.Clear();
                    _charEntry.Clear();
                }
                ApplyPlaceLabels();
                _evalPos = 0; _changedInPass = false;
            }
            // Notifications are off until primed. Each tick evaluates up to 500 entries, so 1800
            // entries take four ticks: 500, 500, 500, 300.
            if (_evalPos >= 0) EvaluateSlice(Primed ? Cfg.Notifications.Value : 0, 500);
            Store.Flush(false);
        }

        /// <summary>
        /// Steps Catalog.Build by hand because C# forbids yield return inside a try with a catch;
        /// each MoveNext is guarded and each yielded value passed on.
        /// </summary>
        private static System.Collections.IEnumerator BuildCatalog()
        {
            System.Collections.IEnumerator it = Catalog.Build();
            while (true)
            {
                bool more;
                try { more = it.MoveNext(); }
                catch (Exception ex)
                {
                    Plugin.Warn("The catalog could not be built: " + ex);
                    Catalog.Abort();
                    // Pushing the spawn time 24 s ahead makes the 6 s StartDelay check pass again
                    // only about 30 s from now.
                    _spawnedAt = Time.unscaledTime + 24f;   // retry later
                    break;
                }
                if (!more) break;
                yield return it.Current;
            }
            _building = false;
            // Key normalization, new-card marking and the ready flash only follow a successful
            // build; the UQOL page is synced either way.
            if (Catalog.Ready)
            {
                Store.NormalizeKeys(Catalog.ByKey);
                Store.MarkNewCards(Catalog.All);
                Notifier.FlashReady();
            }
            Panel.SyncUqolPage();
        }

        /// <summary>
        /// Drops every per-world cache and the Store state, so the next world starts unprimed. With
        /// the observation time zeroed, its first sailing interval is 0.
        /// </summary>
        private static void LeaveWorld()
        {
            _lastPlayer = null;
            Primed = false;
            _evalPos = -1;
            Traders.Clear();
            _altarChecked.Clear();
            _locPrefab.Clear();
            _charEntry.Clear();
            DropNames.Clear();
            UqolData.Forget();
            Reactions.Forget();
            Stock.Forget();
            _lastObserveTime = 0f;
            Store.Reset();
            Notifier.Clear();
        }

        /// <summary>
        /// Seconds at the helm go to "sail.helm"; otherwise seconds aboard the local ship go to
        /// "sail.crew". Non-positive intervals add nothing.
        /// </summary>
        private static void TrackSailing(Player p, float dt)
        {
            if (dt <= 0f) return;
            if (p.GetControlledShip() != null) { Store.Nums.Add("sail.helm", dt); return; }
            if (Ship.GetLocalShip() != null) Store.Nums.Add("sail.crew", dt);
        }

        // -------------------------------------------------------- observation

        // Which boss a given location belongs to. Keys are matched against the whole
        // location name first, then as substrings (OrdinalIgnoreCase).
        private static readonly Dictionary<string, string> BossLocations =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"Eikthyrnir", "Eikthyr"}, {"GDKing", "gd_king"}, {"Bonemass", "Bonemass"},
                {"Dragonqueen", "Dragon"}, {"GoblinKing", "GoblinKing"},
                {"Mistlands_DvergrBossEntrance1", "SeekerQueen"}, {"FaderLocation", "Fader"},
            };

        /// <summary>
        /// An exact name match wins. Otherwise the first key found inside the name is used, so any
        /// location whose name contains "GDKing" maps to "gd_king". Null or empty names give null.
        /// </summary>
        internal static string BossOfLocation(string location)
        {
            if (string.IsNullOrEmpty(location)) return null;
            string b;
            if (BossLocations.TryGetValue(location, out b)) return b;
            foreach (var kv in BossLocations)
                if (location.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0) return kv.Value;
            return null;
        }

        /// <summary>
        /// Boss prefab to the general stat key that counts uses of that boss's power; a positive
        /// value sets PowerUsed.
        /// </summary>
        private static readonly Dictionary<string, string> BossPowers =
            new Dictionary<string, string>
            {
                {"Eikthyr", "UsePowerEikthyr"}, {"gd_king", "UsePowerElder"}, {"Bonemass", "UsePowerBonemass"},
                {"Dragon", "UsePowerModer"}, {"GoblinKing", "UsePowerYagluth"}, {"SeekerQueen", "UsePowerQueen"},
                {"Fader", "UsePowerAshlands"},
            };

        /// <summary>
        /// Location instances whose altar was already checked in this world, so each is inspected
        /// once.
        /// </summary>
        private static readonly HashSet<int> _altarChecked = new HashSet<int>();
        /// <summary>
        /// Location instance id to prefab name, so GetPrefabName runs once per location.
        /// </summary>
        private static readonly Dictionary<int, string> _locPrefab = new Dictionary<int, string>();
        /// <summary>
        /// Catalog version and label count at the last ApplyPlaceLabels, used to skip it when
        /// neither changed.
        /// </summary>
        private static int _labelsVersion = -1, _labelsCount = -1;

        /// <summary>
        /// Input that is not a list is ignored. Each item's m_locationName is read by reflection,
        /// and only a boss not already recorded triggers MarkChanged.
        /// </summary>
        internal static void OnVegvisir(object locations)
        {
            // A list of location infos: read each one's m_locationName.
            var list = locations as System.Collections.IList;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                string bossName = BossOfLocation(RF.Obj(list[i], "m_locationName") as string);
                if (bossName != null && Store.Vegvisir.Add(bossName)) MarkChanged();
            }
        }

        internal static void OnSummoned(GameObject bossPrefab)
        {
            // Recorded by the boss prefab's name; only a new name triggers a sweep.
            if (bossPrefab == null) return;
            if (Store.Summoned.Add(Utils.GetPrefabName(bossPrefab))) MarkChanged();
        }

        private static void CheckAltar(Location l, string prefab)
        {
            // Checked once per location instance. The boss comes from the location name, or else
            // from the boss prefab of an OfferingBowl among its children.
            int id = l.GetInstanceID();
            if (!_altarChecked.Add(id)) return;
            string boss = BossOfLocation(prefab);
            if (boss == null)
            {
                OfferingBowl b = l.GetComponentInChildren<OfferingBowl>();
                if (b != null && b.m_bossPrefab != null) boss = Utils.GetPrefabName(b.m_bossPrefab);
            }
            if (boss != null && Store.Altars.Add(boss)) MarkChanged();
        }

        private static void Observe(Player p)
        {
            // Scaled game time. Intervals of 5 s or more are dropped from sailing time, as is the
            // first one in a world.
            float now = Time.time;
            if (Integration.UqolInstalled) UqolData.RefreshFeed();
            float dt = _lastObserveTime > 0f ? now - _lastObserveTime : 0f;
            _lastObserveTime = now;
            if (dt > 0f && dt < 5f) TrackSailing(p, dt);
            Vector3 pp = p.transform.position;
            Camera cam = Camera.main;

            // Carried inventory: something at max quality counts as maxed.
            try
            {
                // Items whose max quality is 1 are skipped, since they would count as maxed on
                // pickup. With max quality 4, quality 4 counts and quality 3 does not.
                List<ItemDrop.ItemData> items = p.GetInventory() != null ? p.GetInventory().GetAllItems() : null;
                if (items != null)
                    for (int i = 0; i < items.Count; i++)
                    {
                        ItemDrop.ItemData d = items[i];
                        // Skips empty slots and items below their max quality.
                        if (d == null || d.m_shared == null || d.m_shared.m_maxQuality <= 1 || d.m_quality < d.m_shared.m_maxQuality) continue;
                        if (d.m_dropPrefab == null) continue;
                        if (Store.Maxed.Add(DropName(d.m_dropPrefab))) MarkChanged();
                    }
            }
            catch { }

            // World map: the biome you're standing in.
            if (Cfg.TrackWorld.Value)
            {
                try
                {
                    // Any exception here is ignored, so a failed biome lookup skips this
                    // observation.
                    Heightmap.Biome biome = Heightmap.FindBiome(pp);
                    if (Store.WorldPlaces.Add(BiomeWorldKey(biome))) MarkChanged();
                }
                catch { }
            }

            // Characters within 45 m: the creature card is looked up once per instance.
            // Beyond 8 m a character only counts while it is on screen. Tamed ones within
            // 25 m settle the tamed mark.
            var chars = Character.GetAllCharacters();
            // 45 m is compared squared (2025) to avoid a square root.
            if (chars != null)
                for (int ci = 0; ci < chars.Count; ci++)
                {
                    Character c = chars[ci];
                    if (c == null || ReferenceEquals(c, p)) continue;
                    Vector3 d = c.transform.position - pp;
                    if (d.sqrMagnitude > 45f * 45f) continue;
                    Entry byName = null; int iid = c.GetInstanceID();
                    if (!_charEntry.TryGetValue(iid, out byName))
                    {
                        if (!Catalog.CreatureByPrefab.TryGetValue(Utils.GetPrefabName(c.gameObject), out byName))
                            Catalog.CreatureByToken.TryGetValue(c.m_name, out byName);
                        // The cache is emptied wholesale past 4000 ids to bound its growth.
                        if (_charEntry.Count > 4000) _charEntry.Clear();
                        _charEntry[iid] = byName;
                    }
                    bool traitCards = Catalog.HasTraitCards;
                    // With no creature card and no trait cards there is nothing to record for this
                    // character.
                    if (byName == null && !traitCards) continue;
                    // 64 is 8 m squared; farther characters count only when their position is
                    // within the viewport.
                    if (d.sqrMagnitude > 64f && !OnScreen(cam, c.transform.position)) continue;
                    if (traitCards && UqolData.Note(c, iid)) MarkChanged();
                    if (byName != null)
                    {
                        if (Store.Seen.Add(byName.Key)) MarkChanged();
                        int lvl = c.GetLevel();
                        // The highest level seen above 1 is kept under the card's StarKey.
                        if (lvl > 1 && lvl > Store.Nums.Get(byName.StarKey)) Store.Nums.Set(byName.StarKey, lvl);
                        // A tamed creature within 25 m sets Tamed, only if that mark applies to
                        // the card.
                        if (c.IsTamed() && d.sqrMagnitude < 25f * 25f &&
                            (byName.Applicable & St.Tamed) != 0 && Store.Tamed.Add(byName.Key)) MarkChanged();
                    }
                }

            // Locations within their exterior radius plus a margin count as found; their
            // altar and place label are noted too.
            if (_allLocationsField == null) _allLocationsField = RF.Field(typeof(Location), "s_allLocations");
            // Reflection failures leave the list null and skip location checks.
            List<Location> locations = null;
            try { locations = _allLocationsField != null ? _allLocationsField.GetValue(null) as List<Location> : null; } catch { }
            if (locations != null)
                for (int i = 0; i < locations.Count; i++)
                {
                    Location l = locations[i];
                    if (l == null) continue;
                    // Horizontal distance only. Reach is max(radius, 8) + 20, so a radius of 12
                    // gives 32 m and a radius of 0 gives 28 m.
                    Vector3 d = l.transform.position - pp; d.y = 0f;
                    float far = Mathf.Max(l.m_exteriorRadius, 8f) + 20f;
                    if (d.sqrMagnitude > far * far) continue;
                    string pref;
                    int lid = l.GetInstanceID();
                    if (!_locPrefab.TryGetValue(lid, out pref))
                    {
                        pref = Utils.GetPrefabName(l.gameObject);
                        _locPrefab[lid] = pref;
                    }
                    Entry pe;
                    // Locations without a place card are neither recorded nor checked for altars.
                    if (!Catalog.PlaceByPrefab.TryGetValue(pref, out pe)) continue;
                    if (Store.Places.Add(pref)) MarkChanged();
                    CheckAltar(l, pref);
                    LearnPlaceName(pe, l);
                    if (Cfg.TrackWorld.Value)
                        Store.WorldPlaces.Add(pe.WorldLocKey ?? (pe.WorldLocKey = Panel.WorldKey("loc", pe.Prefab)));
                }

            // A random event in range settles its card; a merchant within 14 m settles theirs.
            RandEventSystem ev = RandEventSystem.instance;
            // The running event counts only while the player is within its range, measured
            // horizontally.
            RandomEvent cur = ev != null ? ev.GetCurrentRandomEvent() : null;
            if (cur != null && !string.IsNullOrEmpty(cur.m_name))
            {
                Vector3 d = cur.m_pos - pp; d.y = 0f;
                if (d.sqrMagnitude < cur.m_eventRange * cur.m_eventRange && Store.Events.Add(cur.m_name)) MarkChanged();
            }
            // Walks backwards so RemoveAt does not skip entries; destroyed traders compare as null
            // and are dropped.
            for (int i = Traders.Count - 1; i >= 0; i--)
            {
                Trader tr = Traders[i];
                if (tr == null) { Traders.RemoveAt(i); continue; }
                if ((tr.transform.position - pp).sqrMagnitude >= 14f * 14f) continue;
                if (Store.Traders.Add(tr.m_name)) MarkChanged();
                if (Cfg.TrackWorld.Value) Store.WorldPlaces.Add(TraderWorldKey(tr.m_name));
            }
        }

        // ----------------------------------------------------- source groups

        // Prefab names of dropped items, cached per instance.
        private static readonly Dictionary<int, string> DropNames = new Dictionary<int, string>();

        /// <summary>
        /// Prefab names of item prefabs are cached by instance id.
        /// </summary>
        private static string DropName(GameObject prefab)
        {
            int id = prefab.GetInstanceID();
            string n;
            if (!DropNames.TryGetValue(id, out n))
            {
                n = Utils.GetPrefabName(prefab);
                DropNames[id] = n;
            }
            return n;
        }

        // ------------------------------------------------------- world keys

        private static readonly Dictionary<int, string> BiomeKeys = new Dictionary<int, string>();
        private static readonly Dictionary<string, string> TraderKeys = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// World keys are built once per biome and once per trader name; a null trader name uses
        /// "".
        /// </summary>
        private static string BiomeWorldKey(Heightmap.Biome b)
        {
            string k;
            if (!BiomeKeys.TryGetValue((int)b, out k)) { k = Panel.WorldKey("biome", b.ToString()); BiomeKeys[(int)b] = k; }
            return k;
        }

        private static string TraderWorldKey(string name)
        {
            if (name == null) name = "";
            string k;
            if (!TraderKeys.TryGetValue(name, out k)) { k = Panel.WorldKey("trader", name); TraderKeys[name] = k; }
            return k;
        }

        // Place cards learn the label a location was discovered under, when that label
        // resolves to text; labels without text are remembered and skipped.
        private static readonly HashSet<string> NoText = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Labels that match the current token, or that have no text, are skipped, and textless
        /// ones are remembered in NoText. A new label becomes the token, resets NameVersion so
        /// Names.Of resolves again, and is saved as "key|label".
        /// </summary>
        private static void LearnPlaceName(Entry e, Location l)
        {
            string label = l.m_discoverLabel;
            if (string.IsNullOrEmpty(label) || label == e.Token) return;
            if (NoText.Contains(label)) return;
            if (GameAccess.Name(label, "").Length == 0)
            {
                NoText.Add(label);
                return;
            }
            e.Token = label;
            e.NameVersion = -1;
            Store.PlaceLabels.Add(e.Key + "|" + label);
            MarkChanged();
        }

        /// <summary>
        /// Reapplies saved labels after a catalog rebuild or when new labels were saved. Each pair
        /// splits at the first '|'; a missing separator, an empty key or an unknown key is skipped.
        /// </summary>
        private static void ApplyPlaceLabels()
        {
            if (_labelsVersion == Catalog.Version && _labelsCount == Store.PlaceLabels.Count) return;
            _labelsVersion = Catalog.Version;
            _labelsCount = Store.PlaceLabels.Count;
            foreach (string pair in Store.PlaceLabels.Set)
            {
                int sep = pair.IndexOf('|');
                Entry pe;
                if (sep <= 0 || !Catalog.ByKey.TryGetValue(pair.Substring(0, sep), out pe)) continue;
                string label = pair.Substring(sep + 1);
                if (pe.Token != label) { pe.Token = label; pe.NameVersion = -1; }
            }
        }

        /// <summary>
        /// With no camera everything counts as visible. Otherwise the point must be in front of the
        /// camera and within a 5 % margin around the viewport.
        /// </summary>
        private static bool OnScreen(Camera cam, Vector3 world)
        {
            if (cam == null) return true;
            Vector3 v = cam.WorldToViewportPoint(world);
            return v.z > 0f && v.x > -0.05f && v.x < 1.05f && v.y > -0.05f && v.y < 1.05f;
        }

        /// <summary>
        /// Zeroing the timer starts a pass on the next tick that has no pass running.
        /// </summary>
        internal static void MarkChanged()
        {
            _nextEval = 0f; // sweep promptly so the change is notifiable
        }

        // ------------------------------------------------------ event hooks

        internal static void OnTamed(string prefab)
        {
            // Event hooks record a mark only for creatures that have a card; MarkChanged runs only
            // when the mark is new.
            Entry e;
            if (Catalog.CreatureByPrefab.TryGetValue(prefab, out e) && Store.Tamed.Add(e.Key)) MarkChanged();
        }

        internal static void OnBred(string prefab)
        {
            Entry e;
            if (Catalog.CreatureByPrefab.TryGetValue(prefab, out e) && Store.Bred.Add(e.Key)) MarkChanged();
        }

        internal static void OnRidden(string prefab)
        {
            Entry e;
            if (Catalog.CreatureByPrefab.TryGetValue(prefab, out e) && Store.Ridden.Add(e.Key)) MarkChanged();
        }

        internal static void OnTrader(string token)
        {
            if (!string.IsNullOrEmpty(token) && Store.Traders.Add(token)) MarkChanged();
        }

        // -------------------------------------------------------- evaluation

        internal static void RefreshNow()
        {
            // Runs a whole pass at once. It restarts from 0 even if a sliced pass is midway, and
            // notifies only if already primed.
            Player player = Player.m_localPlayer;
            if (player == null || !Catalog.CurrentForWorld) return;
            Store.Sync(player);
            PlayerView.Refresh(player);
            _evalPos = 0; _changedInPass = false;
            EvaluateSlice(Primed ? Cfg.Notifications.Value : 0, int.MaxValue);
        }

        /// <summary>
        /// The sum is done in long because RefreshNow passes int.MaxValue. With 1200 entries at
        /// position 1000 and count 500, stop is 1200 and the pass ends. At the end it sets Primed,
        /// bumps StateVersion if anything changed, and refreshes achievements.
        /// </summary>
        private static void EvaluateSlice(int notifyLevel, int count)
        {
            List<Entry> all = Catalog.All;
            int stop = (int)Math.Min(all.Count, (long)_evalPos + count);
            for (int i = _evalPos; i < stop; i++) Evaluate(all[i], notifyLevel);
            _evalPos = stop;
            if (_evalPos >= all.Count)
            {
                _evalPos = -1;
                Primed = true;
                if (_changedInPass) StateVersion++;
                AchData.Refresh(false);
            }
        }

        /// <summary>
        /// True only for a non-empty key with a positive value.
        /// </summary>
        private static bool Has(Dictionary<string, float> d, string k)
        {
            float v; return !string.IsNullOrEmpty(k) && d.TryGetValue(k, out v) && v > 0f;
        }

        /// <summary>
        /// Largest positive value among the keys, or 0 when there are none or keys is null.
        /// </summary>
        private static float Best(Dictionary<string, float> d, string[] keys)
        {
            float best = 0f;
            if (keys == null) return best;
            for (int i = 0; i < keys.Length; i++)
            {
                float v;
                if (d.TryGetValue(keys[i], out v) && v > best) best = v;
            }
            return best;
        }

        /// <summary>
        /// Builds the marks for this kind from Store and PlayerView, ORs in the previous marks and
        /// masks to Applicable. If nothing differs it stops there.
        /// </summary>
        private static void Evaluate(Entry e, int notifyLevel)
        {
            St now = St.None;
            switch (e.Kind)
            {
                case Kind.Biome:
                    if (Store.Biomes.Contains(e.Prefab) || PlayerView.KnowsBiome(e.Biome)) { now |= St.Seen; Store.Biomes.Add(e.Prefab); }
                    break;

                case Kind.Creature:
                    {
                        float kills = PlayerView.Of(PlayerView.Kills, e);
                        e.Count = kills;
                        if (kills > 0f) now |= St.Defeated;
                        if (e.TrophyPrefabs != null)
                            for (int i = 0; i < e.TrophyPrefabs.Length; i++)
                                if (PlayerView.Trophies.Contains(e.TrophyPrefabs[i])) { now |= St.Trophy; break; }
                        if (Store.Tamed.Contains(e.Key)) now |= St.Tamed;
                        if (Store.Bred.Contains(e.Key)) now |= St.Bred;
                        if (Store.Ridden.Contains(e.Key)) now |= St.Ridden;
                        // Bosses: secondary methods, the power, the altar.
                        if (e.Boss)
                        {
                            string pre = e.Prefab;
                            if (Store.Vegvisir.Contains(pre)) now |= St.Vegvisir;
                            if (Store.Summoned.Contains(pre)) now |= St.Summoned;
                            string pkey;
                            if (BossPowers.TryGetValue(pre, out pkey) && Has(PlayerView.General, pkey)) now |= St.PowerUsed;
                            // Defeating, summoning or using the power implies the altar was found.
                            if (Store.Altars.Contains(pre) || (now & (St.Defeated | St.Summoned | St.PowerUsed)) != 0) now |= St.Altar;
                        }
                        // Any other mark implies the creature was seen.
                        if (Store.Seen.Contains(e.Key) || now != St.None) now |= St.Seen;
                        break;
                    }

                case Kind.Trait:
                    {
                        float kills = (float)Store.Nums.Get(e.KillKey);
                        e.Count = kills;
                        if (kills > 0f) now |= St.Seen | St.Defeated;
                        if (Store.Seen.Contains(e.Key)) now |= St.Seen;
                        break;
                    }

                case Kind.Place:
                    if (Store.Places.Contains(e.Prefab)) now |= St.Seen;
                    else if (e.Prefabs != null)
                        for (int i = 0; i < e.Prefabs.Length; i++)
                            if (Store.Places.Contains(e.Prefabs[i])) { now |= St.Seen; break; }
                    break;

                case Kind.Event:
                    if (Store.Events.Contains(e.Prefab)) now |= St.Seen;
                    break;

                case Kind.Trader:
                    if (Store.Traders.Contains(e.Token)) now |= St.Met;
                    break;

                case Kind.Item:
                    {
                        float crafted = PlayerView.Of(PlayerView.Crafted, e);
                        float eaten = PlayerView.Of(PlayerView.Eaten, e);
                        e.Count = crafted;
                        bool trophyPage = e.Page == "trophies";
                        // Obtained comes from known materials, a pickup, crafting, eating, or, on
                        // the trophies page, owning the trophy.
                        if (PlayerView.Materials.Contains(e.Token) || PlayerView.Of(PlayerView.Pickup, e) > 0f || crafted > 0f || eaten > 0f || (trophyPage && PlayerView.Trophies.Contains(e.Prefab))) now |= St.Obtained;
                        if (crafted > 0f) now |= St.Crafted;
                        if (eaten > 0f) now |= St.Consumed;
                        if (Store.Maxed.Contains(e.Prefab)) now |= St.Obtained | St.Maxed;
                        break;
                    }

                case Kind.Recipe:
                    {
                        float crafted = PlayerView.Of(PlayerView.Crafted, e);
                        e.Count = crafted;
                        if (PlayerView.Recipes.Contains(e.Token) || crafted > 0f) now |= St.Learned;
                        if (crafted > 0f) now |= St.Crafted;
                        // Ingredients needs a non-empty list with every resource known; an empty
                        // or null list never sets it.
                        bool have = e.ResTokens != null && e.ResTokens.Length > 0;
                        if (e.ResTokens != null)
                            for (int i = 0; i < e.ResTokens.Length; i++)
                                if (!PlayerView.Materials.Contains(e.ResTokens[i])) { have = false; break; }
                        if (have) now |= St.Ingredients;
                        break;
                    }

                case Kind.Piece:
                    {
                        float built = PlayerView.Of(PlayerView.Placed, e);
                        e.Count = built;
                        if (PlayerView.Recipes.Contains(e.Token) || built > 0f) now |= St.Unlocked;
                        if (built > 0f) now |= St.Built;
                        break;
                    }

                case Kind.Nature:
                    {
                        float picked = PlayerView.Of(PlayerView.Picked, e);
                        e.Count = picked;
                        if (picked > 0f) now |= St.Picked;
                        break;
                    }
            }
            // Marks never clear once set, so a later lower count cannot undo them.
            now |= e.Done;               // done is sticky
            now &= e.Applicable;         // only the marks this entry can have
            if (now == e.Done) return;

            // Fire on the transitions the player would call "it happened".
            EntryState was = e.State;
            // Only the newly gained marks, passed on to goal notifications.
            St newBits = now & ~e.Done;
            e.Done = now;
            _changedInPass = true;
            EntryState after = e.State;
            // Before priming the marks are stored but nothing is journaled or notified.
            if (!Primed) return;
            // Started means leaving Unknown; completed means reaching Complete. One change can be
            // both.
            bool started = was == EntryState.Unknown && after != EntryState.Unknown;
            bool completed = was != EntryState.Complete && after == EntryState.Complete;
            if (started) { Store.AddJournal(e.Key, St.None); Store.SetFirst(e.Key); }
            // St.Complete sets every bit; it marks the completion entry in the journal.
            if (completed) Store.AddJournal(e.Key, St.Complete);
            // The journal is still written when notifications are off.
            if (notifyLevel <= 0) return;
            // goals notify independent of the page toggle switches
            if (Cfg.NotifyGoals.Value && Store.Goals.Contains(e.Key)) { Notifier.PushGoal(e, completed, newBits); return; }
            if (started) { if (Cfg.PageNotify(e.Page, false)) Notifier.Push(e, false); }
            else if (completed && Cfg.PageNotify(e.Page, true)) Notifier.Push(e, true);
        }
    }
}
