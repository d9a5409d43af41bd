using Settlings.Shared.Grid;
using Settlings.Shared.Game;

namespace Settlings.Sim;

/// <summary>One thing that happened during a tick, reported to observers.</summary>
public readonly record struct WorldEvent
{
    public WorldEventKind Kind { get; init; }

    /// <summary>A tile's object slot, or a settler's id.</summary>
    public int Entity { get; init; }

    public HexCoord Tile { get; init; }
    public HexCoord PreviousTile { get; init; }
    public int Player { get; init; }
    public SettlerKind SettlerKind { get; init; }
    public BuildingType BuildingType { get; init; }

    /// <summary>A settler's home building.</summary>
    public int Home { get; init; }

    /// <summary>The task a settler resumed or began this tick — observers animate it.</summary>
    public SettlerTask Task { get; init; }

    /// <summary>How many ticks the current task takes — the observer's progress scale.</summary>
    public int Duration { get; init; }

    public Good Good { get; init; }

    public int Rank { get; init; }

    /// <summary>
    /// The tick a tree matures at (<see cref="WorldEventKind.TreeFelled"/>).
    /// </summary>
    public int MatureTick { get; init; }
    /// <summary>
    /// For removals, this pairs with Initial: Amount is what came off and Initial is what was there
    /// before.
    /// </summary>
    public int Amount { get; init; }
    public RockSize Rock { get; init; }

    /// <summary>
    /// A removal's starting amount; <c>Amount</c> still carries what came off.
    /// </summary>
    public int Initial { get; init; }
    public Resource Deposit { get; init; }

    /// <summary>
    /// Internal, while PathLength is public, so outside observers see the length but not where the
    /// path starts.
    /// </summary>
    internal int PathStart { get; init; }

    public int PathLength { get; init; }
    public WalkPace Pace { get; init; }

    /// <summary>True for a run. Observers key off this.</summary>
    public bool Swift => (Pace & WalkPace.Swift) != 0;
}
