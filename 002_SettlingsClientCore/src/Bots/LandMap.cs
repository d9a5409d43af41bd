using System.Runtime.InteropServices;

using Settlings.Shared.Grid;

namespace Settlings.Client.Core.Bots;

/// <summary>
/// A client's own map of sea and land, and which pieces are which. It is
/// knowledge rather than a brain: flood fills over the same walk rules the
/// figures follow. Passability is read when the map is built, so a bot
/// rebuilds this when the map changes rather than keeping it.
/// </summary>
public sealed class LandMap
{
    private readonly HexMap _map;
    private readonly int[] _land;
    private readonly int[] _water;
    // Sizes run parallel to labels: entry n holds the tile count of label n.
    private readonly List<int> _landSizes = new() { 0 };
    private readonly List<int> _waterSizes = new() { 0 };

    public LandMap(HexMap map)
    {
        _map = map;
        // This records which map version the labels were built from, so a caller can compare it
        // with the live map and rebuild.
        Version = map.Version;
        _land = new int[map.TileCount];
        _water = new int[map.TileCount];

        // Two graphs, two joins. Land joins over the hexes a figure can step
        // between, so two parcels with a channel between them are two islands.
        // Water joins over the tiles a boat rides.
        Label(_land, _landSizes, (from, to) => WalkTiming.CanStep(map, map.CoordOf(from), map.CoordOf(to)),
            (i) => map.IsPassable(map.CoordOf(i)));
        // Boats join any two sailable tiles next to each other, so only the target tile's terrain
        // is checked.
        Label(_water, _waterSizes, (_, to) => WalkTiming.Sailable(map.TerrainAt(to)),
            (i) => WalkTiming.Sailable(map.TerrainAt(i)));
    }

    public int Version { get; }

    /// <summary>
    /// The island a tile belongs to. 0 is an impassable tile or off the map.
    /// </summary>
    public int IslandOf(HexCoord tile) => _map.Contains(tile) ? _land[_map.IndexOf(tile)] : 0;

    /// <summary>0 off the map. The channel a boat is working in.</summary>
    public int WaterOf(HexCoord tile) => _map.Contains(tile) ? _water[_map.IndexOf(tile)] : 0;

    /// <summary>Tiles in one island.</summary>
    public int IslandSize(int island) => island <= 0 || island >= _landSizes.Count ? 0 : _landSizes[island];

    /// <summary>
    /// Entry 0 is the unused slot for label 0, so it is not counted.
    /// </summary>
    public int IslandCount => _landSizes.Count - 1;

    /// <summary>Tiles of one island.</summary>
    public IEnumerable<HexCoord> TilesOf(int island)
    {
        for (int i = 0; i < _land.Length; i++)
        {
            if (_land[i] == island) yield return _map.CoordOf(i);
        }
    }

    /// <summary>
    /// Whether a tile on an island lies within the given distance of a hex
    /// of the given channel.
    /// </summary>
    public bool OnShoreOf(HexCoord tile, int water, int reach)
    {
        // A tile that sits on no island is never counted as shore, even when it lies beside the
        // channel.
        if (IslandOf(tile) == 0) return false;
        // This scans the bounding square in axial offsets and keeps only tiles within hex
        // distance; with reach 1, 9 offsets are tried and 7 pass, the tile and its six neighbours.
        for (int dr = -reach; dr <= reach; dr++)
        {
            for (int dq = -reach; dq <= reach; dq++)
            {
                HexCoord p = tile + new HexCoord(dq, dr);
                if (HexCoord.Distance(tile, p) <= reach && WaterOf(p) == water) return true;
            }
        }
        return false;
    }

    private delegate bool JoinsTo(int from, int to);
    private delegate bool Open(int index);

    private void Label(int[] labels, List<int> sizes, JoinsTo joins, Open open)
    {
        var queue = new Queue<int>();
        for (int seed = 0; seed < labels.Length; seed++)
        {
            if (labels[seed] != 0 || !open(seed)) continue;
            // The label is taken from the list's length before the add, so labels start at 1 and
            // stay matched with their size entry; 0 remains free to mean unlabelled or closed.
            int label = sizes.Count;
            sizes.Add(0);
            labels[seed] = label;
            queue.Enqueue(seed);
            while (queue.TryDequeue(out int i))
            {
                // Counting happens on dequeue rather than on enqueue, and every queued tile is
                // dequeued exactly once, so the size equals the tiles labelled.
                sizes[label]++;
                HexCoord at = _map.CoordOf(i);
                foreach (HexDirection direction in HexDirections.All)
                {
                    HexCoord neighbour = at.Neighbor(direction);
                    if (!_map.Contains(neighbour)) continue;
                    int j = _map.IndexOf(neighbour);
                    // Skipping tiles that already carry a label means each tile is queued at most
                    // once, so the fill ends even where joins between tiles are one-way.
                    if (labels[j] != 0 || !open(j) || !joins(i, j)) continue;
                    labels[j] = label;
                    queue.Enqueue(j);
                }
            }
        }
    }
}
