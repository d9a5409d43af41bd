#region

using Settlings.Shared.Grid;

#endregion

namespace Settlings.Sim.Pathfinding;

/// <summary>Regions of passable ground, kept apart by territory owner and by blocked tiles. Region 0 is
///     ground no region holds: impassable or blocked tiles and anything off the grid.</summary>
public sealed partial class LandRegions : IRegionMap
{
    /// <summary>
    /// Labels are computed lazily by EnsureBuilt and patched in place when obstacles change,
    /// instead of being rebuilt.
    /// </summary>
    private readonly HexMap _map;
    private readonly Territory _territory;
    private readonly Obstacles _obstacles;
    private readonly int[] _region;
    private readonly int[] _queue;
    private int _lastLabel;
    private (int Map, int Territory) _builtFor = (-1, -1);
    private bool _stale = true;

    /// <param name="obstacles">When given, blocked tiles are regioned out like water, so connectivity between two
    ///     open tiles goes around a structure.</param>
    public LandRegions(HexMap map, Territory territory, Obstacles obstacles = null)
    {
        _map = map;
        _territory = territory;
        _obstacles = obstacles;
        if (obstacles != null) obstacles.Changed += OnObstaclesChanged;
        _region = new int[map.TileCount];
        _queue = new int[map.TileCount];
    }

    /// <summary>The region of a tile: 0 for ground no region holds (and any tile off the grid), otherwise regions
    ///     are numbered from 1.</summary>
    public int RegionOf(HexCoord tile)
    {
        EnsureBuilt();

        return _map.Contains(tile) ? _region[_map.IndexOf(tile)] : 0;
    }

    /// <summary>Whether a settler of this player could walk from one tile to another. True only if the target is
    ///     passable, in this player's territory, and some neighbour-route connects it to the starting
    ///     tile.</summary>
    public bool Connected(int player, HexCoord from, HexCoord to)
    {
        var goal = RegionOf(to);
        // The target must be owned by the player; the start need not be, since it only has to
        // share the target's region.
        if (goal == 0 || _territory.OwnerOf(to) != player) return false;

        var start = RegionOf(from);
        if (start != 0) return start == goal;

        // The start has no region: from a structure body ask of its ways out, otherwise of its neighbours.
        if (_obstacles != null && _obstacles.IsBlocked(from))
        {
            // A blocked start, such as a structure body, has no region, so it connects if any of
            // its exits lies in the goal region.
            foreach (HexCoord way in _obstacles.WaysOut(from)) if (RegionOf(way) == goal) return true;

            return false;
        }

        foreach (HexDirection direction in HexDirections.All)
        {
            HexCoord neighbour = from.Neighbor(direction);
            if (RegionOf(neighbour) == goal) return true;
        }

        return false;
    }

    // Whether a tile is ground a region can hold: passable terrain that no structure blocks.
    private bool Open(int index) => TerrainRules.IsPassable(_map.TerrainAt(index)) && !(_obstacles?.IsBlocked(index) ?? false);

    // Floods every owned, open tile afresh when the labels are stale or the map or territory changed; a region
    // never crosses from one owner's ground into another's.
    private void EnsureBuilt()
    {
        if (!_stale && _builtFor == (_map.Version, _territory.Version)) return;

        Array.Clear(_region);
        _lastLabel = 0;
        for (int start = 0; start < _map.TileCount; start++)
        {
            if (_region[start] != 0 || _territory.OwnerAt(start) < 0 || !Open(start)) continue;

            _region[start] = ++_lastLabel;
            int head = 0, tail = 0;
            _queue[tail++] = start;
            while (head < tail)
            {
                int index = _queue[head++];
                HexCoord at = _map.CoordOf(index);
                foreach (HexDirection direction in HexDirections.All)
                {
                    HexCoord neighbour = at.Neighbor(direction);
                    if (!_map.Contains(neighbour)) continue;
                    int i = _map.IndexOf(neighbour);
                    if (_region[i] != 0 || _territory.OwnerAt(i) != _territory.OwnerAt(index) || !Open(i) || !WalkTiming.CanStep(_map, at, neighbour)) continue;
                    _region[i] = _lastLabel;
                    _queue[tail++] = i;
                }
            }
        }

        _builtFor = (_map.Version, _territory.Version);
        _stale = false;
    }

    private void OnObstaclesChanged(IReadOnlyList<HexCoord> tiles, bool blocked)
    {
        // When a rebuild is already pending, or the map or territory changed since the last build,
        // patching is skipped because the rebuild covers it.
        if (_stale || _builtFor != (_map.Version, _territory.Version)) return; // the coming rebuild gets them

        // A failed patch leaves the labels stale, so the next query rebuilds them all.
        _stale = !(blocked
                       ? RegionPatch.Block(_map, _region, tiles, out _)
                       : RegionPatch.Free(_map, _region, tiles, i => _territory.OwnerAt(i) >= 0 && Open(i),
                             (a, b) => _territory.OwnerAt(a) == _territory.OwnerAt(b), ref _lastLabel, out _));
    }
}
