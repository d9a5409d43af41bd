using Settlings.Protocol;

namespace Settlings.Client.Core;

/// <summary>
/// What a shadow receives: each message pushed to it.
/// </summary>
public interface IShadowSink
{
    void Receive(ShadowMessage message);

    // How far this shadow already caught up, so a reconnect can ask for
    // what it missed.
    long ResumeFrom();
}

/// <summary>
/// The byte values are fixed explicitly, so renumbering them changes what a stored or sent value
/// means.
/// </summary>
public enum BlockShape : byte
{
    Box = 0,
    GableZ = 1,
    GableX = 2,
    Cylinder = 3,
    CylinderX = 4,
    Dome = 5,
    Cone = 6,
    Pyramid = 7,
}

/// <summary>What a player can do with a trade.</summary>
public enum TradeAction
{
    Accept,
    TurnDown,
    Withdraw,
    Cancel,
}

public enum DiplomacyAction
{
    ProposePeace,
    ProposeAlliance,
    Accept,
    TurnDown,
    BreakAlliance,
    DeclareWar,
}

/// <summary>
/// Which colour a block wears.
/// </summary>
public enum BlockPaint : byte
{
    Wall = 0,
    Roof = 1,
    Door = 2,
    Owner = 3,
    Ground = 4,
    Foundation = 5,
    Pole = 6,
    Stone = 7,
    Dark = 8,
    Ore = 9,
    Trim = 10,
}

/// <summary>What the village is actually short of, so a bot can tell a missing TOOL from a missing WORKER.</summary>
public enum BottleneckKind
{
    NoTool,
    NoWorker,
    NoFood,
    MissingInputs,
    NothingInReach,
    OutputFull,
    NoOrders,
    Stopped,
    NoPartnerPost,
}

/// <summary>Which tool a figure carries.</summary>
public enum FigureTool
{
    None,
    Axe,
    Saw,
    Hammer,
    Pickaxe,
    Scythe,
    Rod,
    Shovel,
    Sword,
    Bow,
    Paddle,
}

public enum GiftRepeat
{
    Once,
    FiveTimes,
    Standing,
}
