// Stand-in for the companion plugin Ultimate QOL (GUID Cynotix.UltimateQOL), written from the plugin's callers
// (Integration, UqolBridge, UqolData, Catalog.BuildUqol, Notifier): its shared options (Settings, each a Setting
// over a config entry, changed through ConfigSync), its personal pickup-list options, its console command, its
// texts (Translations/English.json beside its DLL, which the game's localization also learns), its pieces, and
// the trait stamp it rolls for every creature into the creature's ZDO.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    [BepInPlugin("Cynotix.UltimateQOL", "Ultimate QOL", "2.3.1")]
    public sealed class UltimateQolPlugin : BaseUnityPlugin
    {
        private const string PersonalSection = "150 - Performance (personal)";
        private static readonly int TraitKey = "Igao.UQ.Trait".GetStableHashCode();

        private static readonly string[] Pieces =
        {
            "Cynotix_UQ_DemisterPost", "Cynotix_UQ_FishingNet", "Cynotix_UQ_FishingNet_Hard", "Cynotix_UQ_FishingNet_Nordic",
            "Cynotix_UQ_FishingNet_Charred", "Cynotix_UQ_Drawer_Wood", "Cynotix_UQ_Drawer_FineWood", "Cynotix_UQ_Drawer_Stone",
            "Cynotix_UQ_Drawer_BlackMetal", "Cynotix_UQ_Drawer_Marble", "Cynotix_UQ_Drawer_Grausten", "UQOL_UltimateStone"
        };

        private System.Random _roll;
        private ZNetScene _scene;

        private void Awake()
        {
            Settings.Bind(Config);
            Config.Bind(PersonalSection, "PickupList", true, "Lists what you pick up at a corner of the screen.");
            Config.Bind(PersonalSection, "PickupListCorner", 3, "0 top left, 1 top right, 2 bottom left, 3 bottom right");
            Config.Bind(PersonalSection, "PickupListLines", 6, "Lines of the list");
            Config.Bind(PersonalSection, "PickupListSize", 100, "Size of the list in percent");
            new Terminal.ConsoleCommand("ultimateqol_config", "Opens the Ultimate QOL panel", args => Logger.LogInfo("Panel opened."));
        }

        // When the game's world appears: its texts and its pieces join the game's. Then every creature is rolled
        // once: a trait (1-20) and an elemental infusion (0 none, 1-6), stamped as bit 8 (rolled), the infusion at
        // bit 4 and the trait in the low four bits, or at bit 12 when it does not fit there. Rolls follow the world.
        private void Update()
        {
            if (ZNetScene.instance == null) return;
            if (_scene != ZNetScene.instance)
            {
                _scene = ZNetScene.instance;
                _roll = new System.Random((int)ZNet.instance.GetWorldUID());
                string texts = Path.Combine(Path.GetDirectoryName(Info.Location), "Translations", "English.json");
                foreach (KeyValuePair<string, string> kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(texts)))
                {
                    Localization.instance.AddWord(kv.Key, kv.Value);
                }
                ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
                foreach (string name in Pieces)
                {
                    _scene.m_prefabs.Add(SmallWorld.Prefab(name, g =>
                    {
                        Piece p = g.AddComponent<Piece>();
                        p.m_name = "$" + name.ToLowerInvariant();
                        p.m_category = name.Contains("Drawer") ? Piece.PieceCategory.Furniture : Piece.PieceCategory.Misc;
                        p.m_icon = SmallWorld.Icon(name);
                        p.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } };
                    }));
                }
            }
            foreach (Character c in Character.GetAllCharacters())
            {
                ZNetView view = c.GetComponent<ZNetView>();
                if (c is Player || view == null || !view.IsValid() || view.GetZDO().GetInt(TraitKey, 0) != 0) continue;
                int trait = _roll.Next(1, 21), element = _roll.Next(0, 7);
                view.GetZDO().Set(TraitKey, 1 << 8 | element << 4 | (trait < 16 ? trait : trait << 12));
            }
        }
    }

    // One shared option: its config entry and the value in force (the server's).
    public sealed class Setting
    {
        public readonly ConfigEntry<bool> Entry;
        public bool Value;

        internal Setting(ConfigEntry<bool> entry)
        {
            Entry = entry;
            Value = entry.Value;
            entry.SettingChanged += (s, e) => Value = entry.Value;
        }
    }

    // The shared options, the two achievement switches among them.
    public static class Settings
    {
        public static Setting AllowAchievements, AchievementsEvenWithCheats, CraftFromChests, BuildFromChests, AutoFuelStations,
            AutoFeedAnimals, AutoReplant, PortalAnyItems, SharedBossPowers, ProgressionLocks, DifficultyScaling, AdvancedBuilding,
            MapSharing, SmoothSaves, BiggerStacks, CarryWeight, KeepSkillsOnDeath, FasterTaming, FasterFermenter, FasterSmelting;

        internal static void Bind(ConfigFile config)
        {
            foreach (FieldInfo f in typeof(Settings).GetFields())
            {
                bool achievements = f.Name.Contains("Achievements");
                f.SetValue(null, new Setting(config.Bind(achievements ? "97 - Achievements" : "10 - Shared", f.Name, !achievements, "Shared with every player; only the server changes it.")));
            }
        }
    }

    public static class ConfigSync
    {
        // The server changes the shared options; an admin's client asks the server to.
        public static bool LocalCanEdit
        {
            get { return ZNet.instance != null && (ZNet.instance.IsServer() || ZNet.instance.m_isAdmin); }
        }

        // 0: changed and saved here, 1: sent to the server, -1: refused.
        public static int RequestChange(Setting setting, object value)
        {
            if (!LocalCanEdit) return -1;
            if (!ZNet.instance.IsServer())
            {
                EngineHost.Print("uqol: " + setting.Entry.Definition.Key + " = " + value + " sent to the server");
                return 1;
            }
            setting.Entry.Value = (bool)value;
            return 0;
        }
    }
}
