using UnityEngine;

namespace SteamAD;

/// <summary>One sidebar section with its cached counters and texts.</summary>
internal sealed class PageDef
{
    internal string SectionKey;
    internal string Id = "";
    internal string IconSpec;     // icon source
    internal UnityEngine.Object IconDb;
    internal Sprite Icon;
    internal int Type;
    internal string TitleKey = "";
    internal string Glyph = "";
    internal string[] CatPages;
    internal bool Wide;
    /// <summary>
    /// These are rebuilt when CountVersion differs from the current counter version. The -1 start
    /// forces the first refresh.
    /// </summary>
    internal int Total, Discovered, Complete; // counters, refreshed per CountVersion
    internal int CountVersion = -1;
    internal string CountText, DescText; // counter row text, cached per page version
    internal string SideTitle = "";      // cached sidebar title
    /// <summary>
    /// int.MinValue marks these texts as not built yet.
    /// </summary>
    internal int CountTextVersion = int.MinValue, DescVersion = int.MinValue;
    internal string SideSection = ""; internal int SideVersion = -1;       // cached section-line text
    internal string SideCount = ""; internal int SideCountVersion = -1;    // cached sidebar short percent text
}

/// <summary>Filters and selection kept separately per page.</summary>
internal sealed class PageState
{
    internal int StateFilter, Origin, Sort;
    internal float Scroll;
    /// <summary>
    /// ModFilter starts as null, while the other strings start empty.
    /// </summary>
    internal string Search = "", ModFilter, Sub = "";
    internal int BiomeFilter, KindFilter, StageFilter;
    internal bool Recent, OnlyNew;
    internal int AchSecret; internal int AchFilter;
}
