/*
 * Turns entry kinds into localized labels and one-letter glyphs, and step flags into localized
 * labels. Kind labels sit in an array indexed by the enum's integer value, built on first use and
 * rebuilt whenever Translation.Version changes.
 */
using System;

namespace SteamAD;

/// <summary>Readable names and glyphs for entry kinds.</summary>
internal static class Kinds
{
    private static string[] _labels;
    private static int _labelsVersion = -1;

    /// <summary>Kind label, localized and cached per translation version.</summary>
    internal static string Label(Kind k)
    {
        if (_labels == null || _labelsVersion != Translation.Version)
        {
            string[] labels = new string[Enum.GetValues(typeof(Kind)).Length];
            // Slot i holds the label for the kind whose integer value is i, looked up as "kind_"
            // plus its lowercase name, e.g. Kind.Biome reads "kind_biome".
            for (int i = 0; i < labels.Length; i++)
                labels[i] = Translation.T("kind_" + ((Kind)i).ToString().ToLowerInvariant());
            _labels = labels;
            _labelsVersion = Translation.Version;
        }
        int index = (int)k;
        // A value outside the array yields an empty string instead of throwing.
        return index < 0 || index >= _labels.Length ? "" : _labels[index];
    }

    /// <summary>Compact glyph for an entry's kind.</summary>
    internal static string Glyph(Entry e)
    {
        switch (e.Kind)
        {
            case Kind.Biome: return "B";
            case Kind.Place: return "P";
            case Kind.Event: return "E";
            case Kind.Trader: return "T";
            // Bosses get "!" in place of the plain creature "C".
            case Kind.Creature: return e.Boss ? "!" : "C";
            case Kind.Piece: return "H";
            // Traits whose Sub is "sub_infusion" show "I"; other traits share "T" with traders.
            case Kind.Trait: return e.Sub == "sub_infusion" ? "I" : "T";
        }
        return "?";
    }

    /// <summary>Localized label for a step flag.</summary>
    internal static string StepLabel(St s) => Translation.T("st_" + s.ToString().ToLowerInvariant());
}
