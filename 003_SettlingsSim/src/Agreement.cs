using Settlings.Shared.Game;

namespace Settlings.Sim;

/// <summary>
/// An accepted commitment by one settlement to deliver a good to another over time,
/// in batches, optionally paid back with a return good.
/// </summary>
public sealed class Agreement
{
    public int Id { get; init; }
    public int Giver { get; init; }
    /// <summary>
    /// Unlike Giver, the receiver can be reassigned after creation from within the assembly.
    /// </summary>
    public int Receiver { get; internal set; }
    public Good Good { get; init; }

    /// <summary>
    /// The good paid back with each delivery, or <see cref="Good.None"/> for a plain
    /// standing gift.
    /// </summary>
    public Good ReturnGood { get; init; }

    /// <summary>Units of <see cref="ReturnGood"/> the receiver returns per batch; 0 = a plain gift.</summary>
    public int ReturnAmount { get; init; }

    /// <summary>
    /// Only ReturnAmount decides this. A ReturnGood set with a zero amount still counts as a plain
    /// gift.
    /// </summary>
    public bool IsSwap => ReturnAmount > 0;
    /// <summary>
    /// NextTick is meaningful only while this is true.
    /// </summary>
    public bool Open { get; internal set; }
    public int Missed { get; internal set; }

    /// <summary>Units delivered so far across all batches.</summary>
    public int Sent { get; internal set; }

    /// <summary>The tick the next batch becomes due; meaningful only while open.</summary>
    public int NextTick { get; internal set; }

    /// <summary>
    /// Units per batch — the contracted amount, fixed for the agreement's life.
    /// </summary>
    public int Amount { get; init; }

    /// <summary>
    /// Batches to complete; 0 is open-ended.
    /// </summary>
    public int Batches { get; init; }

    /// <summary>
    /// The lowest stock at the giving settlement that a batch may leave behind.
    /// </summary>
    public int KeepAbove { get; init; }

    /// <summary>
    /// Ticks between one batch and the next.
    /// </summary>
    public int IntervalTicks { get; init; }
}
