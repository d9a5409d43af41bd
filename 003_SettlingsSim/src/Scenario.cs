using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>A generated world, its start spots, and the recipe it came from — together one loaded match.</summary>
public sealed record Scenario(World World, IReadOnlyList<HexCoord> StartTiles,
    ScenarioSpec Spec)
{
    /// <summary>
    /// The polylines this map's rivers flow along; empty unless set.
    /// </summary>
    public IReadOnlyList<HexCoord[]> Rivers { get; init; } = Array.Empty<HexCoord[]>();
    /// <summary>
    /// Dashes along the mountain ranges: each entry is a tile and the edge of it the line runs
    /// along, so the renderer draws sides, not a path through centers. Empty unless set.
    /// </summary>
    public IReadOnlyList<(HexCoord, HexDirection)> Ranges { get; init; }
        = Array.Empty<(HexCoord, HexDirection)>();
}
