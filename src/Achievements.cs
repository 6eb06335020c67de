using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SteamAD
{
    // === Steam achievements ===============================================
    //
    // One card per achievement, built on the game's own Achievement objects, with one
    // step per requirement.
    //
    internal sealed class AchStep
    {
        internal string Label;     // display text
        internal string Stat;      // name the live value comes from, or null
        internal float Need;       // target value
        internal float Have;       // last computed value
        internal bool Done;        // requirement met
        internal int Source;
        internal string EntryKey;  // catalog card this step reports under, if any

        // The game's requirement, and its progress text at the last poll.
        internal PlayerStatType General;
        internal RequirementOperator Op;
        internal string ProgressText;
        internal float ShownHave;   // values last time the
        internal bool ShownDone;    // progress text was applied
        /// <summary>
        /// Defaults to true.
        /// </summary>
        internal bool Comparable = true;
    }

    /// <summary>
    /// Holds a card's state and cached texts. The -1 and int.MinValue versions match no real
    /// version, so the first lookup builds them.
    /// </summary>
    internal sealed class AchInfo
    {
        internal Achievement Achievement;
        internal string Id = "", ObjectName = "", Name = "", Desc = "";
        internal bool Secret, Unlocked, Dynamic;
        internal Sprite Icon, IconLocked;
        internal readonly List<AchStep> Steps = new List<AchStep>();
        // card state
        internal int StepsDone;
        internal float Fraction;
        internal bool Resolved;
        internal string StepsText;     // cached joined text
        /// <summary>
        /// int.MinValue forces the joined text to be built on first use.
        /// </summary>
        internal int StepsTextV = int.MinValue;
        internal string ShortText;
        internal int ShortTextV = int.MinValue;
        internal int NameVersion = -1;
        internal string SortName = "";  // lower-case Name for sorting
    }

}
