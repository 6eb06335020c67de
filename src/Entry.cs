using UnityEngine;

namespace SteamAD
{
    internal sealed class Entry
    {
        internal string Key = "", Page = "", Sub = "", Token = "", Prefab = "", ModName = "";
        /// <summary>
        /// -1 marks a value not yet set or built.
        /// </summary>
        internal int Stage = -1, HaveVersion = -1;
        internal Color Tint = new Color(0, 0, 0, 0);
        internal int Index;
        internal Kind Kind;
        internal string Fallback;        // the fixed fallback text
        internal string EndToken;        // for event entries: the token of the event's end message
        internal string[] Prefabs;
        internal string[] ResTokens;     // costs with names
        internal int[] ResAmounts;       // then as numbers
        internal string[] TrophyPrefabs;
        internal string[] TrophyTokens;
        internal int StationMin;
        internal string[] PieceRes;      // what the piece costs
        internal int[] HaveNow;          // how many of those the player carries, resolved when showing
        internal string[] HaveTexts;
        internal bool Mod;
        internal Heightmap.Biome Biome;
        // present state: which steps are real, which are known at all, which are met
        internal St Applicable, Gate, Done;
        internal float Count;
        internal bool Boss;
        internal bool Emblem;
        internal System.Func<Sprite> IconFn;
        internal System.Func<string> NameFn, DescFn;
        internal string Desc; internal Sprite Icon; internal bool IconTried;
        internal int DescVersion = -1, NameVersion = -1, SubVersion = -1;
        internal string Name, SubName, SortName, WorldLocKey;
        internal int MissVersion = -1;
        internal string MissText, MissLine;
        internal St MissDone;
        internal string[] ResAmountTexts;
        private string _starKey, _hintKey, _killKey;
        /// <summary>
        /// Built on first use. Key must be final before then, since a later change to Key is not
        /// picked up.
        /// </summary>
        internal string StarKey { get { return _starKey ?? (_starKey = "star." + Key); } }
        internal string HintKey { get { return _hintKey ?? (_hintKey = "hint." + Key); } }
        internal string KillKey { get { return _killKey ?? (_killKey = "uqk." + Key); } }

        internal EntryState State
        {
            get
            {
                // No met step in Gate gives Unknown. Some met but not every Applicable step gives
                // Discovered. With Applicable empty and a Gate step met, the entry is Complete.
                if ((Done & Gate) == 0) return EntryState.Unknown;
                if ((Done & Applicable) != Applicable) return EntryState.Discovered;
                return EntryState.Complete;
            }
        }

        // how many of its steps apply, and how many of those are met
        internal int StepsTotal { get { return Bits(Applicable); } }
        /// <summary>
        /// Done bits outside Applicable do not count.
        /// </summary>
        internal int StepsDone { get { return Bits(Done & Applicable); } }

        internal static int Bits(St s)
        {
            int v = (int)s, n = 0;
            // Each pass clears the lowest set bit: 0b1011 takes three passes, giving 3.
            while (v != 0) { v &= v - 1; n++; }
            return n;
        }
    }
}
