namespace Settlings.Shared.Game;

// One row of the match-setup screen — a player,
// an AI, or an empty seat you fill with a player. The player picks the row's *faction* per slot:
// civilisation is part of deciding whose match it is, not a click away. Team lands
// with it (defaulting to solo = 0); the lobby carries colour and name.

/// <summary>What a slot holds before the match creates it.</summary>
public enum SlotKind : byte
{
    /// <summary>An empty seat a player fills when they join.</summary>
    Open,
    /// <summary>The computer, running its profile for the row's level.</summary>
    Ai,
    /// <summary>No player, no AI, no tribe.</summary>
    Closed
}

/// <summary>
/// One row of the setup screen, before the match creates it.
/// </summary>
/// <param name="Faction">Whose tribe this row is. Players choose it; the computer picks recipes
/// and instincts from it. Ignored for a closed seat.</param>
public readonly record struct Slot(
    SlotKind Kind,
    AiLevel Level = AiLevel.Normal,
    Faction Faction = Faction.Forest,
    int Team = 0)
{
    /// <summary>An empty seat.</summary>
    public static Slot Open => new(SlotKind.Open);
    /// <summary>A seat nobody takes.</summary>
    public static Slot Closed => new(SlotKind.Closed);
    /// <summary>The computer at a level for a tribe.</summary>
    public static Slot Ai(AiLevel level = AiLevel.Normal, Faction faction = Faction.Forest) =>
        new(SlotKind.Ai, level, faction);
}
