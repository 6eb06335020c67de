// Stand-in for the game's achievement model (the game assembly is not available here).
// The game keeps its achievements in Achievements.All; each one is checked against the
// player's statistics as they change.
using System.Collections.Generic;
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

    // True once dev commands were used.
    public static bool IsCheatedAtAll()
    {
        return false;
    }

    // True while the game runs modded or the world has modifiers.
    public static bool IsWorldCheated()
    {
        return false;
    }
}
