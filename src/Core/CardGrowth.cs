using System;
using System.Numerics;

namespace SealedGauntlet.Core;

/// <summary>Discrete card investment. A card's rank defines its competence; Refine is only a
/// persistent starting scalar and intentionally does not affect in-fight card rewards.</summary>
public static class CardGrowth
{
    public static BigInteger CostToReach(Card card, int currentRank, int targetRank)
    {
        if (currentRank < 0 || currentRank > Edition.MaxCardRank) throw new ArgumentOutOfRangeException(nameof(currentRank));
        if (targetRank < 0 || targetRank > Edition.MaxCardRank) throw new ArgumentOutOfRangeException(nameof(targetRank));
        BigInteger total = 0;
        // When targetRank is at or below currentRank the loop never runs and the cost is zero.
        for (int rank = currentRank; rank < targetRank; rank++)
        {
            decimal exact = Game.CardRankCost(card, rank);
            // Once a rank cost reaches this ceiling, every remaining rank is charged the same
            // value instead of looping on.
            if (exact == Game.MaximumCost) return total + new BigInteger(exact) * (targetRank - rank);
            total += new BigInteger(exact);
        }
        return total;
    }
}
