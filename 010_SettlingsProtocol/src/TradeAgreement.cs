using Settlings.Shared.Game;

namespace Settlings.Protocol;

/// <summary>A recurring trade deal between two parties.</summary>
public readonly record struct TradeAgreement(
    int Id,
    int Giver,
    int Receiver,
    Good Good,
    int Amount,
    int Batches,
    int Sent,
    int KeepAbove,
    int IntervalTicks,
    int NextTick,
    Good ReturnGood = 0,
    int ReturnAmount = 0,
    bool Open = false,
    int Missed = 0)
{
    /// <summary>Whether the receiver pays back with a good of its own.</summary>
    public bool IsSwap => ReturnAmount > 0;
}
