using System.Collections.Immutable;

namespace Settlings.Shared.Game;

/// <summary>
/// What the player chose on the setup screen, before the match is created.
/// </summary>
public sealed record GameSettings(
    int Width,
    int Height,
    ulong Seed,
    MatchRules Match,
    ImmutableArray<Slot> Slots,
    bool Sandbox = false,
    MapKind Map = MapKind.Open)
{
    /// <summary>The smallest supported map side.</summary>
    public const int MinSide = 96;

    /// <summary>
    /// The largest supported map side. A map can now be bigger than the viewport, so the
    /// ceiling is memory and how long generation takes, not the screen edge.
    /// </summary>
    public const int MaxSide = 1024;

    /// <summary>
    /// The most seats a match has.
    /// </summary>
    public const int MaxSlots = 8;

    /// <summary>The highest team number a seat may carry (one per colour).</summary>
    public const int MaxTeams = 4;

    /// <summary>
    /// The starting setup: one open seat for the joining player and one computer at normal level
    /// for the forest tribe, on a 320 by 240 map, conquest, seed 1.
    /// </summary>
    public static GameSettings Default => new(
        Width: 320,
        Height: 240,
        Seed: 1,
        Match: MatchRules.Conquest,
        Slots: [Slot.Open, Slot.Ai()],
        Map: MapKind.Open);

    /// <summary>How many of these seats can hold a player, openly or as yet unfilled.</summary>
    public int Players => Slots.Count(s => s.Kind != SlotKind.Closed);

    /// <summary>
    /// Who each of the houses will be, in slot order. A closed seat holds no house, so this
    /// lists the players' houses alone: the faction picker walks it instead of reading the raw
    /// list or deriving the set a second, drifting way.
    /// </summary>
    public ImmutableArray<Faction> Factions =>
        [.. Slots.Where(s => s.Kind != SlotKind.Closed).Select(s => s.Faction)];

    /// <summary>
    /// Which of those houses get the edge: a hard computer, and never in a sandbox.
    /// </summary>
    public ImmutableArray<bool> Edges =>
        [.. Slots.Where(s => s.Kind != SlotKind.Closed)
            .Select(s => s.Kind == SlotKind.Ai && s.Level == AiLevel.Hard && !Sandbox)];

    /// <summary>
    /// Which team each of <see cref="Factions"/>' seats plays for, zero-based and parallel to it;
    /// a solo seat reads <c>-1</c>. Only the <b>shape</b> matters to a map — which seats
    /// stand together — so the colours themselves stay in Settlings.App.
    /// </summary>
    public ImmutableArray<int> Teams =>
        [.. Slots.Where(s => s.Kind != SlotKind.Closed).Select(s => s.Team - 1)];

    /// <summary>
    /// Whose house slot <c>slot</c>'s is — its index among the matched ones, or <c>-1</c> for a
    /// seat that never had one. Everything the match hangs on a <b>player</b> is indexed
    /// by this, because the match sizes all of its per-player arrays by its own count of
    /// houses and walks them 0 … <c>PlayerCount − 1</c>.
    /// </summary>
    public int PlayerOf(int slot) =>
        Slots[slot].Kind == SlotKind.Closed ? -1 : Slots.Take(slot).Count(s => s.Kind != SlotKind.Closed);

    /// <summary>
    /// Every seat must carry a defined kind, level and tribe even when closed, and a team from 0
    /// (solo) to MaxTeams. At least one seat must be open or computer, and a sandbox must be a free
    /// match.
    /// </summary>
    public bool IsValid =>
        Width is >= MinSide and <= MaxSide &&
        Height is >= MinSide and <= MaxSide &&
        Match.IsValid &&
        !Slots.IsDefaultOrEmpty && Slots.Length <= MaxSlots && Players >= 1 &&
        Slots.All(s => Enum.IsDefined(s.Kind) && Enum.IsDefined(s.Level) && Enum.IsDefined(s.Faction) &&
            s.Team is >= 0 and <= MaxTeams) &&
        // A sandbox is only ever played free.
        (!Sandbox || Match.Mode == GameMode.Free) &&
        // One team is no team: everyone would be allied with everyone else.
        !OneTeam && Enum.IsDefined(Map);

    /// <summary>Someone to divide, but one team between them all.</summary>
    private bool OneTeam => Players > 1 && Teams.All(t => t >= 0 && t == Teams[0]);

    /// <summary>
    /// Compares the seats element by element, because the record's generated equality would compare
    /// the immutable arrays by reference, and two equal setups built separately would then differ.
    /// </summary>
    public bool Equals(GameSettings? other) =>
        other is not null &&
        Width == other.Width && Height == other.Height && Seed == other.Seed &&
        Match == other.Match && Sandbox == other.Sandbox && Map == other.Map &&
        Slots.SequenceEqual(other.Slots);

    /// <summary>
    /// Hashes only the seat count, not the seats, so equal settings always hash alike; setups
    /// differing only in their seats share a hash and fall to Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Width, Height, Seed, Match, Sandbox, Slots.Length);
}
