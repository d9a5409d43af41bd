using System.Collections.Immutable;
using Settlings.Shared.Game;

namespace Settlings.Sim;

/// <summary>
/// Enough to rebuild a generated world exactly: for tests that drive an Engine by hand and keep
/// that world, and for the game's skirmish setup. A loaded world travels as its bytes instead;
/// this is a map's recipe.
/// </summary>
/// <param name="Factions">Player slot → faction. Absent = Forest everywhere.</param>
/// <param name="Edges">Player slot → corner override: that slot starts on the other corner.
/// Absent = no overrides.</param>
/// <param name="Teams">Player slot → team id: -1 hostile, equal ids allied. Absent =
/// every player hostile to every other.</param>
/// <param name="Map">Which kind of map is generated. Omitted = open land.</param>
public sealed record ScenarioSpec(
    int Width, int Height, int Players, ulong Seed,
    double ForestDensity = ScenarioSpec.DefaultForestDensity, bool Sandbox = false,
    MatchRules Match = default,
    ImmutableArray<Faction> Factions = default,
    ImmutableArray<bool> Edges = default,
    ImmutableArray<int> Teams = default,
    MapKind Map = Settlings.Shared.Game.MapKind.Open)
{
    public const double DefaultForestDensity = 0.01;

    /// <summary>
    /// Settings carry no forest density, so a spec built from them always uses the default.
    /// </summary>
    public static ScenarioSpec From(GameSettings settings) =>
        new(settings.Width, settings.Height, settings.Players, settings.Seed,
            DefaultForestDensity, settings.Sandbox, settings.Match, settings.Factions,
            settings.Edges, settings.Teams, settings.Map);

    /// <summary>Absent/empty = every player Forest (matches the other optional arrays' idiom).</summary>
    public Faction FactionOf(int player) => Factions.IsDefaultOrEmpty ? Faction.Forest : Factions[player];

    /// <summary>
    /// Absent or empty means no slot swaps corners.
    /// </summary>
    public bool EdgeOf(int player) => !Edges.IsDefaultOrEmpty && Edges[player];

    /// <summary>Unconfigured = -1 (every player hostile to every other, the default match).</summary>
    public int TeamOf(int player) => Teams.IsDefaultOrEmpty ? -1 : Teams[player];

    /// <summary>Two recipes match when their settings agree and every player's faction, corner and
    /// team read the same, whether the arrays are absent or spelled out.</summary>
    public bool Equals(ScenarioSpec? other) =>
        other is not null
        && Width == other.Width && Height == other.Height && Players == other.Players
        && Seed == other.Seed && ForestDensity == other.ForestDensity && Sandbox == other.Sandbox
        && Match == other.Match && Map == other.Map
        && Enumerable.Range(0, Players).All(p =>
            FactionOf(p) == other.FactionOf(p) && EdgeOf(p) == other.EdgeOf(p) && TeamOf(p) == other.TeamOf(p));

    /// <summary>
    /// Hashes only fields compared directly by Equals, so an absent array and an explicit
    /// all-default array, which Equals treats as equal, also hash equal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Width, Height, Players, Seed, Match);
}
