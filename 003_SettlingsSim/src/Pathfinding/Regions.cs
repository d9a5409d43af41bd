using Settlings.Shared.Grid;

namespace Settlings.Sim.Pathfinding;

/// <summary>
/// Connected components of the walkable land (Obstacles applied): the cheap answer to "is there any
/// way at all?".
///
/// Toggling a tile PATCHES the labels in the neighbourhood that changes: blocking checks that the
/// regions around the blocked tiles still hold together nearby, freeing floods outward from the
/// newly-passable tiles. A patch that can't tell marks the map stale.
/// </summary>
public sealed partial class Regions : IRegionMap
{
    readonly HexMap _map;
    readonly Obstacles? _obstacles;
    readonly int[] _region;
    readonly int[] _queue;
    int _count;
    int _lastLabel;
    int _builtForMap = -1;
    bool _stale = true;

    /// <summary>
    /// Subscribes to the shared walls, so no caller can forget to report a wall change. Optional:
    /// tools that never change walls can still build a Regions alone.
    /// </summary>
    public Regions(HexMap map, Obstacles? obstacles = null)
    {
        _map = map;
        _obstacles = obstacles;
        _region = new int[map.TileCount];
        _queue = new int[map.TileCount];
        if (obstacles != null)
        {
            // The handler holds this instance alive as long as the Obstacles source lives.
            obstacles.Changed += OnObstaclesChanged;
        }
        // else: no obstacles source to react to; the first query builds lazily.
    }

    /// <summary>Full rebuilds this lifetime.</summary>
    public int Rebuilds { get; private set; }

    /// <summary>Patches the labels for the changed tiles instead of flooding the whole map.</summary>
    void OnObstaclesChanged(IReadOnlyList<HexCoord> tiles, bool blocked)
    {
        // Nothing to patch until the labels are built for this map.
        if (_stale || _builtForMap != _map.Version)
        {
            return;
        }

        var vanished = 0;
        var created = 0;
        // A patch that can't tell leaves the map stale.
        _stale = !(blocked ? RegionPatch.Block(_map, _region, tiles, out vanished)
                           : RegionPatch.Free(_map, _region, tiles, Open, (_, _) => true, ref _lastLabel,
                               out created));
        // Keeps Count in step without a recount; a failed patch returns early in effect, since a
        // stale map rebuilds the count.
        _count += created - vanished;
    }

    /// <summary>Number of distinct land regions.</summary>
    public int Count
    {
        get
        {
            EnsureBuilt();
            return _count;
        }
    }

    public int RegionOf(HexCoord tile) { EnsureBuilt(); return _map.Contains(tile) ? _region[_map.IndexOf(tile)] : 0; }

    bool Open(int index) => TerrainRules.IsPassable(_map.TerrainAt(index)) && !(_obstacles?.IsBlocked(index) ?? false);

    /// <summary>Floods the whole map afresh when the labels are stale or the map has changed since they were built.</summary>
    void EnsureBuilt()
    {
        if (!_stale && _builtForMap == _map.Version)
        {
            return;
        }

        Array.Clear(_region);
        _count = 0;
        for (var start = 0; start < _map.TileCount; start++)
        {
            if (_region[start] != 0 || !Open(start))
            {
                continue;
            }

            _region[start] = ++_count;
            var head = 0;
            var tail = 0;
            _queue[tail++] = start;
            while (head < tail)
            {
                var at = _map.CoordOf(_queue[head++]);
                foreach (var direction in HexDirections.All)
                {
                    var n = at.Neighbor(direction);
                    if (!_map.Contains(n) || _region[_map.IndexOf(n)] != 0 || !Open(_map.IndexOf(n)) || !WalkTiming.CanStep(_map, at, n))
                    {
                        continue;
                    }

                    _region[_map.IndexOf(n)] = _count;
                    _queue[tail++] = _map.IndexOf(n);
                }
            }
        }

        _lastLabel = _count;
        _builtForMap = _map.Version;
        _stale = false;
        Rebuilds++;
    }

    /// <summary>The walk's side of a region label: the walkable neighbour of a blocked tile, or the
    /// walkable tile itself.</summary>
    public int RegionFrom(HexCoord tile)
    {
        var direct = RegionOf(tile);
        if (direct != 0 || _obstacles is null || !_obstacles.IsBlocked(tile))
        {
            return direct;
        }

        // Gives 0 when no way out of the blocked tile is labelled.
        return _obstacles.WaysOut(tile).Select(RegionOf).FirstOrDefault(r => r != 0);
    }

    /// <summary>
    /// Whether a walk joins the two tiles. An unlabelled start counts through its ways out when it is
    /// blocked, otherwise through its neighbours.
    /// </summary>
    public bool Connected(HexCoord from, HexCoord to)
    {
        var target = RegionOf(to);
        if (target == 0)
        {
            return false;
        }

        var source = RegionOf(from);
        if (source != 0)
        {
            return source == target;
        }

        // A blocked start connects only through its designated ways out, not every neighbour.
        if (_obstacles != null && _obstacles.IsBlocked(from))
        {
            foreach (var way in _obstacles.WaysOut(from))
            {
                if (RegionOf(way) == target)
                {
                    return true;
                }
            }

            return false;
        }

        // An unlabelled start that is not blocked, such as impassable ground, is tested through
        // any labelled neighbour.
        foreach (var direction in HexDirections.All)
        {
            if (RegionOf(from.Neighbor(direction)) == target)
            {
                return true;
            }
        }

        return false;
    }

}

/// <summary>What the land and sea region maps share: a "region" is a maximal set of mutually-reachable
/// tiles.</summary>
public interface IRegionMap
{
    int RegionOf(HexCoord tile);
}

/// <summary>
/// Connected components of SAILABLE tiles: no walls, a sea tile's open neighbours are plain arithmetic.
/// The labels are rebuilt whenever the map's version changes.
/// </summary>
public sealed class WaterRegions : IRegionMap
{
    readonly HexMap _map;
    /// <summary>
    /// Label 0 is never a region, so Connected refuses any pair with a land tile.
    /// </summary>
    readonly int[] _region; // 0 = land or not yet labelled; ≥1 reachable through open sea
    int _version = -1;

    public WaterRegions(HexMap map) { _map = map; _region = new int[map.TileCount]; }

    public int RegionOf(HexCoord tile) { Refresh(); return _map.Contains(tile) ? _region[_map.IndexOf(tile)] : 0; }

    public bool Connected(HexCoord from, HexCoord to)
    {
        var a = RegionOf(from);
        return a > 0 && a == RegionOf(to);
    }

    void Refresh()
    {
        // Labels are rebuilt in full, lazily, on the first query after a map change.
        if (_version == _map.Version) return;
        _version = _map.Version;
        Array.Clear(_region);
        var queue = new Queue<int>();
        var next = 0;
        for (var start = 0; start < _map.TileCount; start++)
        {
            if (_region[start] != 0 || !WalkTiming.Sailable(_map.TerrainAt(start))) continue;
            _region[start] = ++next;
            queue.Enqueue(start);
            while (queue.TryDequeue(out var at))
            {
                foreach (var direction in HexDirections.All)
                {
                    var neighbour = _map.CoordOf(at).Neighbor(direction);
                    if (!_map.Contains(neighbour)) continue;
                    var i = _map.IndexOf(neighbour);
                    if (_region[i] != 0 || !WalkTiming.Sailable(_map.TerrainAt(i))) continue;
                    _region[i] = next;
                    queue.Enqueue(i);
                }
            }
        }
    }
}
