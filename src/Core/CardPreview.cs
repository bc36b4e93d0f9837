using System.Collections.Generic;
using System.Linq;

namespace SealedGauntlet.Core;

public sealed record CardPreviewLine(
    EffectKind Kind, string Value, string Text, string Context, string Details, int Adjustment = 0);

/// <summary>The same resolved values the running fight uses, wrapped around the card's own words.
/// The card describes what it teaches; this preview supplies measured HP, block, damage, poison, and
/// card-pile changes for a concrete target without adding token names to the card itself.</summary>
public sealed record CardPreview(
    string Heading, IReadOnlyList<CardPreviewLine> Lines, IReadOnlyList<CardPreviewLine> CardLines,
    bool Exhaust)
{
    /// <summary>
    /// Lines are separated by blank lines; the context joins with a middle dot only when it is
    /// non-empty, and exhaust adds a closing line.
    /// </summary>
    public string EffectsDescription => string.Join(
        "\n\n",
        Lines.Select(line => line.Text + (line.Context.Length > 0 ? " · " + line.Context : "") + "\n" + line.Details))
        + (Exhaust ? "\nExhaust for this fight." : "");

    public string Describe() => Heading + "\n" + EffectsDescription;
}
