using Settlings.Shared.Grid;

namespace Settlings.Client.Core.Bots;

/// <summary>Tile searches shared by the bots.</summary>
public static class Spots
{
    /// <summary>
    /// Tiles up to <paramref name="radius"/> from <paramref name="center"/>,
    /// ring by ring, nearest first.
    /// </summary>
    public static IEnumerable<HexCoord> Ring(HexCoord center, int radius)
    {
        for (var r = 0; r <= radius; r++)
            for (var dy = -r; dy <= r; dy++)
                for (var dx = -r; dx <= r; dx++)
                {
                    var tile = center + new HexCoord(dx, dy);
                    // The square scan keeps only tiles at hex distance r, so each tile is yielded
                    // once, in rings from nearest to farthest. Radius 0 yields the centre alone.
                    if (HexCoord.Distance(center, tile) == r)
                        yield return tile;
                }
    }
}
