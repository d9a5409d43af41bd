using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>
/// Stocks the map's water with fish. A smooth noise field decides how rich each water tile is;
/// river tiles use their own thresholds and a lower cap than lakes.
/// </summary>
public static class FishGenerator
{
    public const double LakeEmptyBelow = 0.25;
    public const double LakeFullFrom = 0.65;
    public const double RiverEmptyBelow = 0.4;
    public const double RiverFullFrom = 0.7;
    public const int MaxRiverFish = 2;

    public static void Generate(HexMap map, IReadOnlyList<HexCoord[]> rivers, ulong seed)
    {
        // Its own stream keeps fish placement independent of other generators that share the seed.
        var rng = new Pcg32(seed, stream: 29);
        var flow = new AltitudeGenerator.ValueNoise(map, 6, ref rng);
        // All river paths are merged into one set, so a tile lying on several rivers is counted
        // once.
        var river = new HashSet<HexCoord>(rivers.SelectMany(r => r));

        for (int i = 0; i < map.TileCount; i++)
        {
            HexCoord tile = map.CoordOf(i);
            double noise = flow.At(tile);
            // Land never holds fish; lakes cap at 4 while rivers cap at MaxRiverFish.
            map.SetFishAt(i, map.TerrainAt(i) != Terrain.Water ? 0
                : river.Contains(tile) ? Rich(noise, RiverEmptyBelow, RiverFullFrom, MaxRiverFish)
                : Rich(noise, LakeEmptyBelow, LakeFullFrom, HexMap.MaxFish));
        }
    }

    // None below `emptyBelow`, then rising from 1 to `most` as the noise reaches `fullFrom`.
    private static int Rich(double noise, double emptyBelow, double fullFrom, int most)
        => noise < emptyBelow
            ? 0
            : Math.Min(most, 1 + (int)((noise - emptyBelow) / (fullFrom - emptyBelow) * (most - 1)));
}
