using System.Runtime.InteropServices;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>
/// A person the simulation moves.
///
/// Behaviour is the job's enum (<see cref="SettlerTask"/>) plus the few fields that job
/// actually needs; there is no behaviour object per worker. A walk carries its remaining
/// route as headings, and the cost of each step.
/// </summary>
public struct Settler
{
    /// <summary>
    /// Everything a settler needs is kept in these fields, so copying the struct copies the whole
    /// state. Path and StepCosts are the exception: their lists are shared and not duplicated.
    /// </summary>
    public SettlerKind Kind;
    public int Player;
    public SettlerState State;
    public SettlerTask Task;

    /// <summary>Where we are. Between tiles this is the tile we just left.</summary>
    public HexCoord Tile;

    public int Home;

    /// <summary>What we are carrying, if anything.</summary>
    public Good? Carrying;

    /// <summary>
    /// How many units of Carrying are held.
    /// </summary>
    public int Pack;

    internal int Trade;

    /// <summary>What a trader came back with, to be put down when we get in.</summary>
    internal Good ReturnGood;

    /// <summary>
    /// How many of ReturnGood there are; nothing is put down when this is 0.
    /// </summary>
    internal int ReturnAmount;

    /// <summary>When we may set out again.</summary>
    internal int WaitUntil;

    /// <summary>The tile we are headed for, whether or not a route has been found to it.</summary>
    public HexCoord Target;

    public HexCoord SurveyTile;

    public bool Surveying;

    public bool Spying;

    internal HexCoord PioneerAt;

    public bool Pioneering;

    /// <summary>A pioneer whose orders have run out, walking home on its own.</summary>
    internal bool Dismissed;

    /// <summary>The building goods are fetched from, and the one getting them.</summary>
    public int Source;

    public int Destination;

    /// <summary>Which of a building's two inputs the porter is bringing, when all we know is the building.</summary>
    public Good JobGood;

    /// <summary>When to look again, after failing to find work.</summary>
    public int WakeTick;

    /// <summary>
    /// Headings, not tiles: a step is expanded when moved onto rather than all at once.
    /// </summary>
    internal List<HexDirection> Path;

    /// <summary>
    /// The next index into Path and StepCosts, which are kept the same length.
    /// </summary>
    internal int PathStep;

    /// <summary>What each step of <see cref="Path"/> costs.</summary>
    internal List<byte> StepCosts;

    /// <summary>The tile <see cref="Path"/> starts from.</summary>
    internal HexCoord WalkFrom;

    public int Rank;

    public int Enlisting;

    /// <summary>Hit points left.</summary>
    public int Hp;

    public bool Lost;

    /// <summary>Rounds left in a marksman's or a crew's pouches, for the units that load.</summary>
    public int Ammunition;

    internal int NextLoad;

    internal int NextShot;

    internal int NextVolley;

    internal int AimUnit;

    internal int AimBuilding;

    /// <summary>A patrol unit walking between two points.</summary>
    public bool Patrolling;

    internal HexCoord PatrolFrom;

    internal HexCoord PatrolTo;

    internal bool PatrolBack;

    internal bool Halting;

    internal int Herd;

    internal int HuntTries;

    internal HexCoord ScoutFrom;

    internal int Escorting;

    /// <summary>A walk put aside for a foe; <see cref="HaltedTask"/> is the task to take up again.</summary>
    internal bool Halted;
    /// <summary>
    /// This only means something while Halted is set.
    /// </summary>
    internal SettlerTask HaltedTask;

    public int Foe;

    public int Assault;

    public bool Field;

    /// <summary>Hex a man steps to to let another pass.</summary>
    public HexCoord Aside;

    public int LeftTower;

    public int DockId;

    public int ExportTo;

    /// <summary>The spell being cast.</summary>
    internal Spell Casting;

    /// <summary>The tile being cast at.</summary>
    internal HexCoord CastAt;

    public WalkPace Pace;

    /// <summary>Damage too small to take yet, carried over to the next blow.</summary>
    internal int DamageCarry;

    public int HeldUntil;

    internal bool Answering;

    internal bool Retreating;

    /// <summary>Where a click on water sent us, before any boat went: carried out once there is one to take us there.</summary>
    internal HexCoord OrderedTo;

    internal bool Resume;

    /// <summary>
    /// PendingGoal and PendingTask only mean something while this is set.
    /// </summary>
    internal bool HasPendingWalk;

    internal HexCoord PendingGoal;

    internal SettlerTask PendingTask;
    /// <summary>
    /// A kind that cannot be hurt dies only when it is Lost, whatever its Hp.
    /// </summary>
    public readonly bool Dead => Lost || (MilitaryRules.CanBeHurt(Kind) && Hp <= 0);

    /// <summary>
    /// Pace is a set of flags, so Swift can be combined with others.
    /// </summary>
    public readonly bool Swift => (Pace & WalkPace.Swift) != 0;

    /// <summary>
    /// The steps of the walk not yet finished, the one under way first; empty unless walking.
    /// </summary>
    public readonly ReadOnlySpan<HexDirection> RemainingPath => State == SettlerState.Walking ? CollectionsMarshal.AsSpan(Path)[PathStep..] : default;

    /// <summary>What each step of <see cref="RemainingPath"/> costs, in ticks.</summary>
    public readonly ReadOnlySpan<byte> RemainingCosts => State == SettlerState.Walking ? CollectionsMarshal.AsSpan(StepCosts)[PathStep..] : default;
}
