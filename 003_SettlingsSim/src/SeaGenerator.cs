using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>
/// The sea around and between the starts. A square map is left as it is. Every other kind
/// gets a wobbling border of sea round the edge. A continent keeps the land inside that
/// border. The island kinds keep only the land around each start and a scatter of small
/// islands, and Islands also puts islands between the starts.
/// </summary>
internal static class SeaGenerator
{
    /// <summary>
    /// The sea's width at the map edge before the shore noise moves it; InsideBorder also uses it
    /// to keep islands off that sea.
    /// </summary>
    public const int Border = 10;

    /// <summary>
    /// The most the shore noise moves a bank, either way.
    /// </summary>
    private const double Wobble = 9;

    /// <summary>
    /// Between two start islands the sea is at least this many tiles wide.
    /// </summary>
    private const int Channel = 10;

    /// <summary>
    /// Open sea kept between two islands, beyond their sizes.
    /// </summary>
    private const int Gap = 8;

    /// <summary>
    /// The margin a start's reach keeps from the middle of the sea.
    /// </summary>
    public const int RangeMargin = 26;

    /// <summary>
    /// How far a start island reaches from its start. On an atoll this is a fixed size.
    /// Otherwise it is half the distance between the closest two starts less a margin, kept
    /// between 40 and 60.
    /// </summary>
    public static int StartIslandRadius(MapKind kind, IReadOnlyList<StartGround> grounds)
    {
        // An atoll's starts get a fixed size whatever their distance apart.
        if (kind == MapKind.Archipelago) return 38;

        var closest = int.MaxValue;
        for (var i = 0; i < grounds.Count; i++)
            for (var j = i + 1; j < grounds.Count; j++)
                closest = Math.Min(closest, HexCoord.Distance(grounds[i].Start, grounds[j].Start));

        // With fewer than two starts there is no pair to measure, so the largest size is used.
        // Starts 150 apart give 150 / 2 - 16 = 59; starts 80 apart give 24, which is raised to 40.
        return Math.Clamp(closest == int.MaxValue ? 60 : closest / 2 - 16, 40, 60);
    }

    public static void Apply(
        HexMap map, MapKind kind, IReadOnlyList<StartGround> grounds, ulong seed)
    {
        if (kind == MapKind.Open) return;

        // The scatter and the shore noise all come from the seed, so the same seed gives the same
        // sea.
        var random = new Pcg32(seed, 23);
        var coast = new ValueNoise(seed, cell: 24);
        // A second, finer noise, seeded apart so it does not follow the coarse one.
        var grain = new ValueNoise(seed ^ 0x5ea, cell: 7);

        var radius = StartIslandRadius(kind, grounds);
        var islands = kind switch
        {
            MapKind.Islands => Scattered(map, grounds, radius, random,
                BetweenStarts(map, grounds, radius), tilesPerTry: 600, minSize: 8, maxSize: 15),
            MapKind.Archipelago =>
                Scattered(map, grounds, radius, random, [], 200, minSize: 6, maxSize: 16),
            _ => []
        };

        var land = new bool[map.TileCount];
        for (var y = 0; y < map.Height; y++)
            for (var x = 0; x < map.Width; x++)
            {
                var tile = map.At(x, y);
                // Each noise value lies in 0 to 1, so the coarse part moves the bank up to 6 tiles
                // either way and the fine part up to 3, at most 9 in all, the same as Wobble.
                var wobble = ((coast.At(x, y) - 0.5) * 2 * 6) +
                    ((grain.At(x, y) - 0.5) * 2 * 3);
                var edge = Math.Min(Math.Min(x, y), Math.Min(map.Width - 1 - x, map.Height - 1 - y));
                // Edge is the distance to the nearest map side. At a wobble of -4 land starts 7
                // tiles in, and at +9 it starts 20 tiles in.
                var isLand = edge > Border + wobble;

                // Inside the border a continent keeps all its land. The island kinds keep a tile
                // only if it is on a start island or on a scattered one.
                if (isLand && kind != MapKind.Continent)
                    isLand = OnStartIsland(tile, grounds, radius, wobble) ||
                        islands.Any(i => Within(i.Center, tile, i.Size + wobble));
                land[map.IndexOf(tile)] = isLand;
            }

        // All land is settled before this pass, so a bank is found from finished neighbours and
        // not from tiles this loop has already changed.
        for (var index = 0; index < map.TileCount; index++)
        {
            var coord = map.CoordOf(index);
            var onBank = false;
            foreach (var direction in HexDirections.All)
            {
                var other = coord.Neighbor(direction);
                if (map.Contains(other) && land[map.IndexOf(other)] != land[index])
                {
                    onBank = true;
                    break;
                }
            }

            // Water next to land becomes shallows and the rest deep ocean. Land next to water that
            // would look wrong as a shore becomes sand.
            if (!land[index])
                map[coord] = onBank ? Terrain.Shallows : Terrain.Water;
            else if (onBank && map[coord] is Terrain.Grass or Terrain.Snow or Terrain.Desert or
                    Terrain.Scree or Terrain.Mountain)
                map[coord] = Terrain.Beach;
        }
    }

    /// <summary>
    /// Whether a tile belongs to the island of the start nearest to it.
    /// </summary>
    private static bool OnStartIsland(
        HexCoord tile, IReadOnlyList<StartGround> grounds, int radius, double wobble)
    {
        // This keeps the nearest start and the second nearest in one pass. With a single start the
        // second stays at int.MaxValue, so the channel test below always passes.
        var nearest = -1;
        var dist = int.MaxValue;
        var second = int.MaxValue;
        for (var i = 0; i < grounds.Count; i++)
        {
            var d = HexCoord.Distance(grounds[i].Start, tile);
            if (d < dist) { second = dist; dist = d; nearest = i; }
            else if (d < second) second = d;
        }

        // Leave the middle of the sea open for a Channel's width either way.
        if (second - dist < Channel) return false;

        // The walking circle, the mine range and the lake each add land, and each edge moves with
        // the same wobble.
        var ground = grounds[nearest];
        return Within(ground.Start, tile, radius + wobble) ||
            ground.Range is { } range && Within(range, tile, 20 + wobble) ||
            ground.Lake is { } lake && Within(lake, tile, 14 + wobble);
    }

    /// <summary>A round disc on the offset grid.</summary>
    private static bool Within(HexCoord center, HexCoord tile, double radius)
    {
        // A wobble can push a small radius to zero or below, and then the disc holds nothing.
        if (radius <= 0) return false;
        double dr = tile.Y - center.Y;
        // Every other row is shifted half a tile, so the row offset is taken off the column. The
        // 0.75 is the square of the row height, about 0.866, so the disc comes out round and not
        // stretched.
        var dq = tile.X - center.X - (dr / 2);
        return (dq * dq) + (0.75 * dr * dr) <= radius * radius;
    }

    /// <summary>
    /// How far a tile is outside everything a start owns: the walking circle, the reserved
    /// range around the mines, and its lake. Negative means some of it is someone's.
    /// </summary>
    private static int ClearOfStarts(HexCoord tile, IReadOnlyList<StartGround> grounds, int radius)
    {
        // This is the smallest margin over every start and everything it owns, so a single overlap
        // is enough to make it negative.
        var clear = int.MaxValue;
        foreach (var ground in grounds)
        {
            clear = Math.Min(clear, HexCoord.Distance(ground.Start, tile) - radius);
            if (ground.Range is { } range)
                clear = Math.Min(clear, HexCoord.Distance(range, tile) - 20);
            if (ground.Lake is { } lake)
                clear = Math.Min(clear, HexCoord.Distance(lake, tile) - 14);
        }
        return clear;
    }

    /// <summary>
    /// Islands with nobody to walk between: at the middle of the map, and between each pair
    /// of starts. Each keeps clear of the others.
    /// </summary>
    private static List<(HexCoord Center, int Size)> BetweenStarts(
        HexMap map, IReadOnlyList<StartGround> grounds, int radius)
    {
        const int minSize = 14;
        // The middle of the map is tried first, so it wins over pair midpoints that would crowd
        // it.
        var targets = new List<HexCoord> { map.Middle };
        for (var i = 0; i < grounds.Count; i++)
            for (var j = i + 1; j < grounds.Count; j++)
                targets.Add(new HexCoord(
                    (grounds[i].Start.X + grounds[j].Start.X) / 2,
                    (grounds[i].Start.Y + grounds[j].Start.Y) / 2));

        // A target is kept only if it stays inside the border, lies at least 40 tiles clear of
        // every start, and keeps away from the islands already placed.
        var islands = new List<(HexCoord Center, int Size)>();
        foreach (var target in targets)
            if (InsideBorder(map, target, minSize) &&
                ClearOfStarts(target, grounds, radius) >= 40 &&
                islands.All(i => HexCoord.Distance(i.Center, target) >=
                    i.Size + minSize + Gap + 18))
                islands.Add((target, minSize));
        return islands;
    }

    private static List<(HexCoord Center, int Size)> Scattered(
        HexMap map, IReadOnlyList<StartGround> grounds, int radius, Pcg32 random,
        List<(HexCoord Center, int Size)> islands,
        int tilesPerTry, int minSize, int maxSize)
    {
        // One try for each tilesPerTry tiles, so larger maps get more islands. A try that fails is
        // dropped and not tried again.
        var tries = map.TileCount / tilesPerTry;
        for (var attempt = 0; attempt < tries; attempt++)
        {
            // The size is drawn before the place, and every try uses three draws, so the random
            // sequence stays the same whatever a try rejects.
            var size = random.Next(minSize, maxSize + 1);
            var coord = map.At(random.Next(map.Width), random.Next(map.Height));
            if (!InsideBorder(map, coord, size)) continue;
            // The 18 added to Gap allows for the two wobbling edges, up to 9 each.
            if (ClearOfStarts(coord, grounds, radius) < size + Gap + 18) continue;
            if (islands.Any(i => HexCoord.Distance(i.Center, coord) < i.Size + size + Gap + 18))
                continue;
            islands.Add((coord, size));
        }
        return islands;
    }

    /// <summary>
    /// The island's whole radius must stay beyond the widest the edge sea can reach.
    /// </summary>
    private static bool InsideBorder(HexMap map, HexCoord c, int size) =>
        map.ColumnOf(c) - size > Border + Wobble && c.Y - size > Border + Wobble &&
        map.Width - 1 - map.ColumnOf(c) - size > Border + Wobble &&
        map.Height - 1 - c.Y - size > Border + Wobble;

    /// <summary>
    /// Range and Lake are null for a start that has neither.
    /// </summary>
    public readonly record struct StartGround(HexCoord Start, HexCoord? Range, HexCoord? Lake);

    /// <summary>
    /// Noise at <c>cell</c> resolution, blended between the four values that surround a
    /// tile. The shore moves, it does not flicker from tile to tile.
    /// </summary>
    private sealed class ValueNoise
    {
        private readonly ulong _seed;
        private readonly int _cell;

        public ValueNoise(ulong seed, int cell)
        {
            _seed = seed;
            _cell = cell;
        }

        public double At(int x, int y)
        {
            // Integer division, so this assumes x and y are not negative.
            var cellX = x / _cell;
            var cellY = y / _cell;
            var u = (double)(x - (cellX * _cell)) / _cell;
            var v = (double)(y - (cellY * _cell)) / _cell;

            // The four corner values are blended across the cell, first along x and then along y,
            // so values match where cells meet.
            var top = Lerp(Lattice(cellX, cellY), Lattice(cellX + 1, cellY), u);
            var bottom = Lerp(Lattice(cellX, cellY + 1), Lattice(cellX + 1, cellY + 1), u);
            return Lerp(top, bottom, v);
        }

        private static double Lerp(double a, double b, double t) => a + ((b - a) * t);

        /// <summary>
        /// One value per lattice point, from the seed and the point and nothing else: the
        /// same answer on any machine.
        /// </summary>
        private double Lattice(int x, int y)
        {
            // Casting to uint first keeps the mixing the same for negative lattice points on every
            // platform.
            var z = _seed ^ ((uint)x * 0x9e3779b97f4a7c15UL) ^ ((uint)y * 0xc2b2ae3d27d4eb4fUL);
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
            z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
            z ^= z >> 31;
            // The top 53 bits fill a double's mantissa, so the result lies in 0 to 1 with 1 never
            // reached.
            return (z >> 11) * (1.0 / (1UL << 53));
        }
    }
}
