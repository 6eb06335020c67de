using System;

namespace SteamAD;

/// <summary>The kinds of card, in the order of the kind filter. Kinds.cs sizes and
/// indexes its label table by the values, so they run from 0 with no aliases.</summary>
internal enum Kind
{
    Biome = 0,
    Creature,
    Trait,
    Place,
    Event,
    Trader,
    Item,
    Recipe,
    Piece,
    Nature
}

/// <summary>The steps of a card, one bit each, all below 1 &lt;&lt; 24 (the kind sits above
/// them in cache keys). The journal writes a completion as all bits set.</summary>
[Flags]
internal enum St
{
    None = 0,
    Seen = 1 << 0,
    Defeated = 1 << 1,
    Trophy = 1 << 2,
    Tamed = 1 << 3,
    Bred = 1 << 4,
    Ridden = 1 << 5,
    Obtained = 1 << 6,
    Crafted = 1 << 7,
    Consumed = 1 << 8,
    Learned = 1 << 9,
    Ingredients = 1 << 10,
    Built = 1 << 11,
    Picked = 1 << 12,
    Entered = 1 << 13,
    Met = 1 << 14,
    Unlocked = 1 << 15,
    Vegvisir = 1 << 16,
    Altar = 1 << 17,
    Summoned = 1 << 18,
    PowerUsed = 1 << 19,
    Maxed = 1 << 20,
    Complete = -1
}

/// <summary>What Entry.State answers: no gate step met, some met, or every step done.</summary>
internal enum EntryState
{
    Unknown,
    Discovered,
    Complete
}

/// <summary>One diary line. Locals are filled field by field, so it stays a struct of
/// exactly these three fields.</summary>
internal struct JournalItem
{
    internal long Ticks;   // DateTime.UtcNow.Ticks
    internal St Stage;     // St.None when discovered, St.Complete when completed
    internal string Key;
}

/// <summary>The spoiler levels Cfg.SpoilerOf answers: 0 none, 1 hints, 2 everything.</summary>
internal static class Spoiler
{
    internal const int NameOnly = 1, Full = 2;
}
