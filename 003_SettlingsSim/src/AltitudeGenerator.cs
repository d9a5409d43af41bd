using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>Casts the level the sim plays on: every tile's height, by a noise across the world, with the
/// ground around each start evened out and kept to climbable steps everywhere but in the mountains.</summary>
public static partial class AltitudeGenerator
{
    /// <summary>How much higher a tile may stand than the one it stands by, anywhere but in mountains.</summary>
    public const int MaxStep = 1;

    /// <summary>The same, for mountainous ground.</summary>
    public const int MaxMountainStep = 3;

    internal static bool Mountainous(Terrain terrain) => terrain is Terrain.Snow or Terrain.Scree or Terrain.Mountain;

    internal static int[] Steps(HexMap map)
    {
        var steps = new int[map.TileCount];
        for (var i = 0; i < steps.Length; i++)
            steps[i] = Mountainous(map.TerrainAt(i)) ? MaxMountainStep : MaxStep;
        return steps;
    }

    /// <summary>How much each step of mountain depth raises the ground.</summary>
    private const int MountainRise = 2;

    /// <summary>How far around each start the ground is levelled into one yard.</summary>
    private const int YardRadius = 8;

    public const int ShoreRun = 2;

    public const int ShoreReach = 14;

    private const int WaterAltitude = 1;
    private const int ShallowsAltitude = 2;
    private const int GroundLow = 6;
    private const int GroundRelief = 16;

    public static void Generate(HexMap map, IReadOnlyList<HexCoord> starts, int calmRadius, ulong seed)
    {
        // Both noises draw from this generator, so creating them in another order changes the
        // world for a seed.
        var random = new Pcg32(seed, 11);
        var broad = new ValueNoise(map, 28, ref random);
        var detail = new ValueNoise(map, 10, ref random);
        var mountain = MountainDepth(map);
        var altitude = new int[map.TileCount];
        for (var i = 0; i < map.TileCount; i++)
        {
            var tile = map.CoordOf(i);
            // Weights sum to one; shape 0.5 with mountain depth 3 gives 6 + 8 + 6 = 20.
            var shape = 0.6 * broad.At(tile) + 0.4 * detail.At(tile);
            altitude[i] = map.TerrainAt(i) switch
            {
                Terrain.Water => WaterAltitude,
                Terrain.Shallows => ShallowsAltitude,
                _ => GroundLow + (int)Math.Round(shape * GroundRelief) + (mountain[i] * MountainRise),
            };
        }
        foreach (var start in starts)
        {
            // Read first, and the start's own tile keeps it. Overlapping circles of later starts
            // read already calmed ground.
            var meeting = altitude[map.IndexOf(start)];
            for (var r = -calmRadius; r <= calmRadius; r++)
                for (var q = -calmRadius; q <= calmRadius; q++)
                {
                    var tile = start + new HexCoord(q, r);
                    var distance = HexCoord.Distance(start, tile);
                    if (!map.Contains(tile) || distance > calmRadius)
                        continue;
                    var index = map.IndexOf(tile);
                    // Keep is 0.1 within six tiles and reaches 1 at calmRadius: with calmRadius
                    // 10, a tile 8 away and 20 above ends 11 above. Max(1, ...) avoids a zero
                    // divisor.
                    var blend = Math.Clamp((distance - 6.0) / Math.Max(1, calmRadius - 6), 0.0, 1.0);
                    var keep = 0.1 + 0.9 * blend;
                    altitude[index] = meeting + (int)Math.Round((altitude[index] - meeting) * keep);
                }
        }
        Shelve(map, altitude);
        LimitSlopes(map, altitude, Steps(map));
        var yard = new List<int>();
        foreach (var start in starts)
        {
            yard.Clear();
            for (var r = -YardRadius; r <= YardRadius; r++)
                for (var q = -YardRadius; q <= YardRadius; q++)
                {
                    var tile = start + new HexCoord(q, r);
                    if (map.Contains(tile) && HexCoord.Distance(start, tile) <= YardRadius && map[tile] is not (Terrain.Water or Terrain.Shallows) && !Mountainous(map[tile]))
                        yard.Add(map.IndexOf(tile));
                }
            // Min throws on an empty yard, so each start needs a dry, non-mountainous tile within
            // YardRadius.
            var level = yard.Min(i => altitude[i]);
            foreach (var i in yard)
                altitude[i] = level;
        }
        // Levelling the yard down can leave ground just outside it more than a step higher.
        LimitSlopes(map, altitude, Steps(map));
        for (var i = 0; i < map.TileCount; i++)
            map.SetAltitudeAt(i, Math.Clamp(altitude[i], 0, HexMap.MaxAltitude));
    }

    /// <summary>How many steps each mountainous tile lies inside its mountain: 1 at its edge, 0 for
    /// any other ground.</summary>
    private static int[] MountainDepth(HexMap map)
    {
        var depth = new int[map.TileCount];
        var queue = new Queue<int>();
        Span<HexCoord> neighbors = stackalloc HexCoord[HexDirections.Count];
        // Every tile of other ground starts the flood, so a mountain tile's depth is its distance
        // from the nearest of them; a range filling the whole map never meets one and stays 0.
        for (var i = 0; i < map.TileCount; i++)
            if (!Mountainous(map.TerrainAt(i)))
                queue.Enqueue(i);
        while (queue.TryDequeue(out var at))
        {
            var count = map.Neighbors(map.CoordOf(at), neighbors);
            foreach (var neighbor in neighbors[..count])
            {
                var index = map.IndexOf(neighbor);
                if (depth[index] != 0 || !Mountainous(map.TerrainAt(index)))
                    continue;
                depth[index] = depth[at] + 1;
                queue.Enqueue(index);
            }
        }
        return depth;
    }

    /// <summary>Lays a shelf along the water: dry ground within ShoreReach of water stands no higher
    /// than the shallows and one level for every ShoreRun tiles inland. Mountains keep their height.</summary>
    private static void Shelve(HexMap map, int[] altitude)
    {
        var distance = new int[map.TileCount];
        Array.Fill(distance, -1);
        var queue = new Queue<int>();
        Span<HexCoord> neighbors = stackalloc HexCoord[HexDirections.Count];
        for (var i = 0; i < map.TileCount; i++)
            if (map.TerrainAt(i) is Terrain.Water or Terrain.Shallows)
            {
                distance[i] = 0;
                queue.Enqueue(i);
            }
        while (queue.TryDequeue(out var at))
        {
            if (distance[at] == ShoreReach)
                continue;
            var count = map.Neighbors(map.CoordOf(at), neighbors);
            foreach (var neighbor in neighbors[..count])
            {
                var index = map.IndexOf(neighbor);
                if (distance[index] >= 0)
                    continue;
                distance[index] = distance[at] + 1;
                queue.Enqueue(index);
                // A shore tile one in from the water stands a level above the shallows; with
                // ShoreRun 2 a tile 5 in stands no higher than 2 + 3 = 5.
                if (!Mountainous(map.TerrainAt(index)))
                    altitude[index] = Math.Min(altitude[index], ShallowsAltitude + (distance[index] + ShoreRun - 1) / ShoreRun);
            }
        }
    }

    /// <summary>Lowers every tile that stands more than its step above a neighbour until none does, and
    /// tells whether any tile was lowered.</summary>
    internal static bool LimitSlopes(HexMap map, int[] altitude, int[] steps)
    {
        Span<HexCoord> neighbors = stackalloc HexCoord[HexDirections.Count];
        var lowered = false;
        // Lowering a tile can put a higher neighbour out of step, so passes repeat until one
        // lowers nothing.
        var overflow = true;
        while (overflow)
        {
            overflow = false;
            for (var i = 0; i < altitude.Length; i++)
            {
                // The step is the higher tile's: mountain may stand 3 above plain ground, plain
                // only 1 above mountain.
                var highest = steps[i];
                var count = map.Neighbors(map.CoordOf(i), neighbors);
                foreach (var neighbor in neighbors[..count])
                {
                    var cap = altitude[map.IndexOf(neighbor)] + highest;
                    if (altitude[i] > cap)
                    {
                        altitude[i] = cap;
                        overflow = lowered = true;
                    }
                }
            }
        }
        return lowered;
    }

    internal sealed class ValueNoise
    {
        private readonly double[] _lattice;
        private readonly int _columns;
        private readonly int _cell;

        public ValueNoise(HexMap map, int cell, ref Pcg32 random)
        {
            _cell = cell;
            // Adding 2 keeps cellX + 1 in range for X up to Columns.
            _columns = map.Columns / cell + 2;
            var rows = map.Height / cell + 2;
            _lattice = new double[_columns * rows];
            for (var i = 0; i < _lattice.Length; i++)
                _lattice[i] = random.Next(1_000_001) / 1_000_000.0;
        }

        public double At(HexCoord tile)
        {
            var cellX = tile.X / _cell;
            var cellY = tile.Y / _cell;
            var tx = Ease(tile.X % _cell / (double)_cell);
            var ty = Ease(tile.Y % _cell / (double)_cell);
            var top = Lerp(Value(cellX, cellY), Value(cellX + 1, cellY), tx);
            var bottom = Lerp(Value(cellX, cellY + 1), Value(cellX + 1, cellY + 1), tx);
            return Lerp(top, bottom, ty);
        }

        private double Value(int x, int y) => _lattice[y * _columns + x];
        /// <summary>
        /// Flat at cell edges, so cells join without creases; t 0.25 gives 0.15625.
        /// </summary>
        private static double Ease(double t) => t * t * (3 - 2 * t);
        private static double Lerp(double a, double b, double t) => a + (b - a) * t;
    }
}
