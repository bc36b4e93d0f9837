using System.Globalization;

namespace SealedGauntlet.Core;

/// <summary>
/// Plain-text helpers for the view's labels.
/// </summary>
public static class GameText
{
    /// <summary>Whole acorns with thousands separators, e.g. "1,250".</summary>
    public static string AcornText(decimal amount) => amount.ToString("#,0", CultureInfo.InvariantCulture);

    public static string RankText(int rank, int limit) => $"Rank {rank}/{limit}";

    /// <summary>What an enemy does next, e.g. "Twin strike: 9 damage ×2" or "Gather power: +13 block, +2 power".</summary>
    public static string IntentText(Intent intent) => intent.Label + ": " + string.Join(", ", new[]
    {
        intent.Damage > 0 ? $"{intent.Damage} damage" + (intent.Hits > 1 ? $" ×{intent.Hits}" : "") : null,
        intent.Block > 0 ? $"+{intent.Block} block" : null,
        intent.Power > 0 ? $"+{intent.Power} power" : null,
        intent.Poison > 0 ? $"{intent.Poison} poison on you" : null,
    }.OfType<string>());
}
