// Stand-in for the game's achievement model (the game assembly is not available here).
// The game keeps its achievements in Achievements.All; each one is checked against the
// player's statistics as they change (PlayerProfile.PlayerStats calls Check).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine;

public enum RequirementOperator
{
    GreaterOrEqual,
    Greater,
    Equal,
    LessOrEqual,
    Less
}

public class Achievement
{
    // Which statistic a requirement reads: a general stat, or a per-thing count of the profile.
    public enum CountType
    {
        General,
        EnemyKills,
        ItemCrafts,
        FoodEaten,
        Pickables,
        PiecesPlaced,
        ItemPickups
    }

    public class Requirement
    {
        public CountType m_type;
        public PlayerStatType m_stat;      // read when m_type is General
        public string m_prefab = "";       // the thing counted otherwise (creature, item, piece ...)
        public RequirementOperator m_operator;
        public float m_value;

        // Whether the statistics meet it.
        public bool IsMet(PlayerProfile.PlayerStats s)
        {
            float v = 0f;
            switch (m_type)
            {
                case CountType.General: s.m_stats.TryGetValue(m_stat, out v); break;
                case CountType.EnemyKills: foreach (Dictionary<string, float> d in s.m_enemyStats) v = System.Math.Max(v, Of(d)); break;
                case CountType.ItemCrafts: v = Of(s.m_itemCraftStats); break;
                case CountType.FoodEaten: v = Of(s.m_foodEatenStats); break;
                case CountType.Pickables: v = Of(s.m_pickableStats); break;
                case CountType.PiecesPlaced: v = Of(s.m_piecesPlacedStats); break;
                case CountType.ItemPickups: v = Of(s.m_itemPickupStats); break;
            }
            switch (m_operator)
            {
                case RequirementOperator.Greater: return v > m_value;
                case RequirementOperator.Equal: return v == m_value;
                case RequirementOperator.LessOrEqual: return v <= m_value;
                case RequirementOperator.Less: return v < m_value;
                default: return v >= m_value;
            }
        }

        private float Of(Dictionary<string, float> d)
        {
            float v;
            return d.TryGetValue(m_prefab, out v) ? v : 0f;
        }
    }

    public string m_id = "";
    public string m_name = "";             // $ token
    public string m_description = "";      // $ token
    public bool m_secret;
    public Sprite m_icon;
    public Sprite m_iconLocked;
    public bool m_unlocked;
    public List<Requirement> m_requirements = new List<Requirement>();
}

public static class Achievements
{
    // The game's achievements, filled when the world starts.
    public static readonly List<Achievement> All = new List<Achievement>();

    // True once dev commands were used: the profile counts every time they were turned on. Not
    // inlined, so a patch of it reaches Check too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCheatedAtAll()
    {
        float n;
        return Game.instance != null && Game.instance.GetPlayerProfile().Stats.m_stats.TryGetValue(PlayerStatType.Cheats, out n) && n > 0f;
    }

    // True while the game runs modded (a plugin loader has loaded plugins) or the world has
    // modifiers (the small world has none).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsWorldCheated()
    {
        return Chainloader.PluginInfos.Count > 0;
    }

    // Unlocks every locked achievement whose requirements the statistics all meet, unless the game
    // refuses achievements; Steam keeps an unlocked one and shows it to the player.
    public static void Check(PlayerProfile.PlayerStats stats)
    {
        if (IsCheatedAtAll() || IsWorldCheated())
        {
            return;
        }
        foreach (Achievement a in All)
        {
            if (!a.m_unlocked && a.m_requirements.TrueForAll(r => r.IsMet(stats)))
            {
                a.m_unlocked = true;
                EngineHost.Print("steam achievement unlocked: " + a.m_id);
            }
        }
    }
}
