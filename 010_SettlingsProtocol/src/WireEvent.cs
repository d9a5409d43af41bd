/*
 * Holds one event as a flat, immutable value, tagged by Kind, with init-only fields covering
 * settlers, buildings, players, resources and diplomacy. As a readonly record struct it gets
 * generated value equality, and any field left out of an initializer keeps its default.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Protocol;

public readonly record struct WireEvent
{
    public WireEventKind Kind { get; init; }
    public int Id { get; init; }
    public int Player { get; init; }
    public HexCoord Tile { get; init; }
    public BuildingType BuildingType { get; init; }
    public SettlerKind SettlerKind { get; init; }
    public int Home { get; init; }
    public SettlerState State { get; init; }
    public SettlerTask Task { get; init; }
    public int Duration { get; init; }
    public Good Good { get; init; }
    /// <summary>
    /// Unlike Good, this is nullable, so null can mean nothing is carried rather than the first
    /// Good value.
    /// </summary>
    public Good? Carrying { get; init; }
    public int Rank { get; init; }
    public int AtTick { get; init; }
    /// <summary>
    /// Array fields stay null unless set, and record equality compares them by reference, so equal
    /// contents in separate arrays make two events unequal.
    /// </summary>
    public HexDirection[] Path { get; init; }
    public byte[] StepCosts { get; init; }
    public int[] Inputs { get; init; }
    public BuildingStage Stage { get; init; }
    public int Progress { get; init; }
    public bool Priority { get; init; }
    public bool Demolishing { get; init; }
    public bool WaitingForTool { get; init; }
    public bool Stopped { get; init; }
    public PostExpansions Expansions { get; init; }
    public Faction Faction { get; init; }
    public int Turn { get; init; }
    public int Guards { get; init; }
    /// <summary>
    /// Nullable, so an absent work center is distinct from the zero coordinate.
    /// </summary>
    public HexCoord? WorkCenter { get; init; }
    public int Garrison { get; init; }
    public int Boats { get; init; }
    public WorkProblem Problem { get; init; }
    public int? LevelTarget { get; init; }
    public int RecruitRank { get; init; }
    public PlayerStatus Status { get; init; }
    public WalkPace Pace { get; init; }
    /// <summary>
    /// Computed from the Swift bit of Pace, not stored; a default Pace of zero yields false.
    /// </summary>
    public bool Swift => (Pace & WalkPace.Swift) != 0;
    public Spell Spell { get; init; }
    public int[] Costs { get; init; }
    public int Output { get; init; }
    public RockSize Rock { get; init; }
    public int Initial { get; init; }
    public int Amount { get; init; }
    public Resource Deposit { get; init; }
    public Good[] Orders { get; init; }
    public bool Auto { get; init; }
    public int[] Owners { get; init; }
    public Relation[] Relations { get; init; }
    public DiplomacyNotice[] Notices { get; init; }
    public DiplomacyProposal[] Proposals { get; init; }
    public TradeAgreement[] Agreements { get; init; }
    public int SectorX { get; init; }
    public int SectorY { get; init; }
}
