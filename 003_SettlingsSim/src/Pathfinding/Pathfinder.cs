using Settlings.Shared.Grid;

namespace Settlings.Sim.Pathfinding;

/// <summary>
/// A* over the hex grid, scored by TIME: a step costs the ticks it takes to make it.
/// One Pathfinder keeps fixed scratch arrays sized to the map.
/// </summary>
public sealed class Pathfinder
{
    readonly HexMap _map;
    readonly Regions? _regions;
    readonly Territory? _territory;
    readonly LandRegions? _land;
    readonly Obstacles? _obstacles;
    /// <summary>
    /// Per-search scratch, indexed by tile index: g-cost in ticks and the direction that reached
    /// each tile. Read only where the stamp arrays mark the tile as touched in the current search.
    /// </summary>
    readonly int[] _cost;
    readonly byte[] _arrivedBy;
    /// <summary>
    /// A tile is seen or closed in this search only when its stamp equals _search, so a new search
    /// needs no clearing pass over the map.
    /// </summary>
    readonly int[] _seenStamp, _closedStamp;
    int _search;
    /// <summary>
    /// Entries are never updated in place; a cheaper route enqueues a duplicate, and stale copies
    /// are skipped when dequeued because the tile is already closed.
    /// </summary>
    readonly PriorityQueue<int, long> _open = new();

    /// <summary>
    /// The region maps are the cheap answer to "is there any way at all?". All are optional, so tools
    /// that don't hold a world can still use this type directly.
    ///
    /// The territory keeps a confined walker on its nation's land; the land map tells the search
    /// whether the goal is reachable within that land before exploring.
    /// </summary>
    public Pathfinder(HexMap map, Regions? regions = null, Territory? territory = null, LandRegions? land = null,
        Obstacles? obstacles = null)
    {
        _map = map;
        _regions = regions;
        _territory = territory;
        _land = land;
        _obstacles = obstacles;
        _cost = new int[map.TileCount];
        _arrivedBy = new byte[map.TileCount];
        _seenStamp = new int[map.TileCount];
        _closedStamp = new int[map.TileCount];
    }

    /// <summary>Tiles expanded by the last search — a measure of its cost, not of the path.</summary>
    public int LastExpanded { get; private set; }

    /// <summary>
    /// The length, in TICKS, of the last path found — what the walker will spend walking it.
    /// 0 until a path is found.
    /// </summary>
    public int LastCost { get; private set; }

    /// <summary>
    /// Finds a path OVER WATER, for a boat. When `water` is given, two sea hexes it does not join are
    /// refused in <i>O</i>(1), and only an actual sea route is searched.
    /// </summary>
    public bool TrySail(HexCoord start, HexCoord goal, List<HexDirection> path, WaterRegions? water = null)
    {
        path.Clear();
        LastExpanded = 0;
        LastCost = 0;
        if (!_map.Contains(start) || !_map.Contains(goal) ||
            !WalkTiming.Sailable(_map[goal]) || !WalkTiming.Sailable(_map[start]))
        {
            return false;
        }

        // Zero-length route: path stays empty and LastCost stays 0.
        if (start == goal) return true;
        if (water != null && !water.Connected(start, goal)) return false;

        BeginSearch();
        var startIndex = _map.IndexOf(start);
        var goalIndex = _map.IndexOf(goal);
        _seenStamp[startIndex] = _search;
        _cost[startIndex] = 0;
        // The heuristic here is distance×4, a lower bound only if no sea step costs fewer than 4
        // ticks.
        _open.Enqueue(startIndex, Priority(0, HexCoord.Distance(start, goal) * WalkTiming.BoatTicks));

        while (_open.TryDequeue(out var current, out _))
        {
            // A stale duplicate of an already expanded tile.
            if (_closedStamp[current] == _search)
            {
                continue;
            }

            _closedStamp[current] = _search;
            LastExpanded++;
            // The goal is accepted when it is dequeued, not when it is first reached, so its cost
            // is the cheapest found.
            if (current == goalIndex)
            {
                LastCost = _cost[current];
                Reconstruct(goalIndex, path);
                return true;
            }

            var coord = _map.CoordOf(current);
            foreach (var direction in HexDirections.All)
            {
                var next = coord.Neighbor(direction);
                if (!_map.Contains(next))
                {
                    continue;
                }

                var nextIndex = _map.IndexOf(next);
                if (_closedStamp[nextIndex] == _search)
                {
                    continue;
                }

                // Sea-sea only, and always OPEN: the obstacles are not read.
                var tick = WalkTiming.StepTicks(_map, current, nextIndex, WalkPace.Normal, Mover.Boat);
                if (tick == -1)
                {
                    continue;
                }

                var newCost = _cost[current] + tick;
                // Only a strictly cheaper route replaces the recorded cost; on a tie the first
                // direction found is kept.
                if (_seenStamp[nextIndex] == _search && newCost >= _cost[nextIndex])
                {
                    continue;
                }

                _seenStamp[nextIndex] = _search;
                _cost[nextIndex] = newCost;
                _arrivedBy[nextIndex] = (byte)direction;
                _open.Enqueue(nextIndex, Priority(newCost, HexCoord.Distance(next, goal) * WalkTiming.BoatTicks));
            }
        }

        return false;
    }

    public bool TryFindPath(HexCoord start, HexCoord goal, List<HexDirection> path, int confinedTo = -1, bool crossSites = false)
    {
        path.Clear();
        LastExpanded = 0;
        LastCost = 0;
        // Only the goal is checked for passability and blocking; the start may sit on a blocked
        // tile and still leave it.
        if (!_map.Contains(start) || !_map.IsPassable(goal) || (_obstacles?.IsBlocked(goal) ?? false)) return false;
        if (start == goal) return true;

        if (_regions != null && !_regions.Connected(start, goal))
        {
            return false;
        }

        // A confinement with no territory to check it against throws instead of silently walking
        // unconfined.
        var restricted = confinedTo >= 0
            ? _territory ?? throw new InvalidOperationException("Confined walks need a territory.")
            : null;

        // The component relation refuses a pair that no route joins — but a walker confined to one
        // nation's land is told "no" about every OTHER nation's land it merely passes through.
        if (restricted != null && _land != null && restricted.OwnerOf(start) == confinedTo && !_land.Connected(confinedTo, start, goal))
            return false;

        BeginSearch();
        var startIndex = _map.IndexOf(start);
        var goalIndex = _map.IndexOf(goal);
        _seenStamp[startIndex] = _search;
        _cost[startIndex] = 0;
        _open.Enqueue(startIndex, Priority(0, Heuristic(start, goal)));

        while (_open.TryDequeue(out var current, out _))
        {
            if (_closedStamp[current] == _search)
            {
                continue;
            }

            _closedStamp[current] = _search;
            LastExpanded++;
            if (current == goalIndex)
            {
                LastCost = _cost[current];
                Reconstruct(goalIndex, path);
                return true;
            }

            var coord = _map.CoordOf(current);
            var currentCost = _cost[current];
            foreach (var direction in HexDirections.All)
            {
                var next = coord.Neighbor(direction);
                if (!_map.Contains(next))
                {
                    continue;
                }

                var nextIndex = _map.IndexOf(next);
                if (_closedStamp[nextIndex] == _search)
                {
                    continue;
                }

                // Leaving is refused only from inside the nation; a walker outside may still move
                // across foreign tiles until it enters.
                if (restricted != null && restricted.OwnerAt(nextIndex) != confinedTo &&
                    restricted.OwnerAt(current) == confinedTo)
                {
                    // Once on its nation's land, a confined walker never steps off it.
                    continue;
                }

                // Blocked-to-open and blocked-to-blocked steps stay allowed, so a walker inside a
                // wall can still get out.
                if (_obstacles != null && _obstacles.IsBlocked(nextIndex) && !_obstacles.IsBlocked(current))
                {
                    // Never step from an open tile onto a blocked one.
                    continue;
                }

                var cost = WalkTiming.StepTicks(_map, current, nextIndex);
                if (cost == -1)
                {
                    continue;
                }

                // Entering an avoided tile from outside: a walker crossing sites pays for it; any other
                // walker may only do so when the goal itself is avoided.
                if (_obstacles != null && _obstacles.IsAvoided(nextIndex) && !_obstacles.IsAvoided(current))
                {
                    if (crossSites)
                    {
                        // A flat 24-tick surcharge, paid once per entry into an avoided area, not
                        // per tile inside it.
                        cost += 24;
                    }
                    else if (!_obstacles.IsAvoided(goalIndex))
                    {
                        continue;
                    }
                }

                var newCost = currentCost + cost;
                if (_seenStamp[nextIndex] == _search && newCost >= _cost[nextIndex])
                {
                    continue;
                }

                _seenStamp[nextIndex] = _search;
                _cost[nextIndex] = newCost;
                _arrivedBy[nextIndex] = (byte)direction;
                _open.Enqueue(nextIndex, Priority(newCost, Heuristic(next, goal)));
            }
        }

        return false;
    }

    void BeginSearch()
    {
        _open.Clear();
        // Stamp 0 is the cleared state, so the counter restarts at 1 after the wipe; otherwise a
        // value left over from before the wrap could match.
        if (++_search == int.MaxValue) // stamps wrap; both stamp arrays are cleared at the rollover
        {
            Array.Clear(_seenStamp);
            Array.Clear(_closedStamp);
            _search = 1;
        }
    }

    void Reconstruct(int goalIndex, List<HexDirection> path)
    {
        // Walk the goal's recorded predecessors back to the start (cost 0).
        var current = goalIndex;
        // Only the start has cost 0 here, which holds while every step costs at least one tick.
        while (_cost[current] != 0)
        {
            var direction = (HexDirection)_arrivedBy[current];
            path.Add(direction);
            // Subtracting the arrival offset steps back to the predecessor tile.
            current = _map.IndexOf(_map.CoordOf(current) - HexDirections.Offset(direction));
        }

        path.Reverse();
    }

    // The remaining DISTANCE only — never a height — at the fastest walking pace.
    static int Heuristic(HexCoord from, HexCoord goal) => HexCoord.Distance(from, goal) * TerrainRules.MinWalkTicks;

    // Packed cost+heuristic so the queue orders scalars (fast) while search order stays
    // deterministic: the FIFO tie-break on equal f is replaced by "nearer the goal first" —
    // a pure function of the grid, not of insertion timing.
    static long Priority(int cost, int heuristic) => ((long)(cost + heuristic) << 32) | (uint)heuristic;
}
