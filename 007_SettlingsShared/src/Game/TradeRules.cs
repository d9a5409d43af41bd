namespace Settlings.Shared.Game;

/// <summary>Player-to-player trade: the limits on standing agreements and the traders that carry them out.</summary>
public static class TradeRules
{
    /// <summary>
    /// The most of one good a single trade moves.
    /// </summary>
    public const int PackSize = 8;
    /// <summary>The most standing agreements a castle keeps on offer.</summary>
    public const int MaxAgreements = 16;
    /// <summary>The most batches one agreement asks.</summary>
    public const int MaxBatches = 99;
    /// <summary>The giver's stock an agreement may be held above, at most.</summary>
    public const int MaxKeepAbove = 999;
    /// <summary>The longest the interval between an agreement's batches may be.</summary>
    public const int MaxIntervalSeconds = 3600;
    /// <summary>The counterparty value meaning any player, not one fixed side.</summary>
    public const int AnyPlayer = 255;
    /// <summary>How long traders wait at a castle's gates before giving up.</summary>
    public const int DoorWaitTicks = 840;
    /// <summary>How much of each good a side's own castle keeps for trading.</summary>
    public const int StorehouseCapacity = 32;
    /// <summary>How many soldiers a castle keeps to guard a side's own cargo.</summary>
    public const int MaxGuards = 3;
    /// <summary>How far off an unguarded cargo can be recovered.</summary>
    public const int LootReach = 6;
    /// <summary>How many traders a side keeps with the Stables; without them it keeps one.</summary>
    public const int StablesTraders = 3;

    /// <summary>The most traders a side's trading keeps out at once, by its own expansions.</summary>
    public static int Traders(PostExpansions expansions) => (expansions & PostExpansions.Stables) != 0 ? StablesTraders : 1;
    /// <summary>A good's trading value.</summary>
    public static int Value(Good good) => GameData.Base.Good(good).Value;

    /// <summary>How fair a trade of <paramref name="giveCount"/> of <paramref name="give"/> for <paramref name="getCount"/> of <paramref name="get"/> is, judged by value alone: eager when what it gets is worth less than three quarters of what it gives, miserly when worth more than four thirds of it, fair between.</summary>
    public static Fairness Judge(Good give, int giveCount, Good get, int getCount)
    {
        // A count of zero on both sides gives zero against zero, which is judged fair.
        var gave = Value(give) * giveCount;
        var wants = Value(get) * getCount;
        // Both bounds are compared by cross-multiplying, so no fractions are rounded. Giving 100
        // in value, getting less than 75 is eager, more than 133 is miserly, and exactly 75 or 133
        // is fair.
        return wants * 4 < gave * 3 ? Fairness.Generous : wants * 3 > gave * 4 ? Fairness.Steep : Fairness.Fair;
    }
}
