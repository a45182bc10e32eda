/*
 * Picks a boss reward amount with a random-range function that the caller supplies, and caps the
 * vanilla total at 100.
 */
using System;

namespace ValheimApLogic;

public static class BossRewardMath
{
    public const int VanillaCap = 100;

    public static int RollExclusive(int amountMin, int amountMax,
        Func<int, int, int> rangeExclusive)
    {
        // An inverted range collapses to amountMin, so rangeExclusive is only called when min is
        // below max.
        if (amountMax < amountMin) amountMax = amountMin;
        if (amountMin == amountMax) return amountMin;
        return rangeExclusive(amountMin, amountMax);
    }

    public static int VanillaTotal(int exclusiveRoll, bool onePerPlayer, int playerCount)
    {
        var v = onePerPlayer ? playerCount : exclusiveRoll;
        // When onePerPlayer is set, the roll is ignored, so 150 players give 100.
        return v > VanillaCap ? VanillaCap : v;
    }
}
