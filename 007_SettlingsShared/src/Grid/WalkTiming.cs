/*
 * Prices one hex step from terrain, path wear and altitude, then adjusts that price for pace and
 * for the kind of mover. Places a walker on a path of directions at a given tick by adding up step
 * costs from the start. A WalkCursor passed by ref lets repeated calls continue from the last step
 * instead of starting over. StepCosts can store the costs ahead of time so the cursor-based
 * PositionAt overload reads them without the map.
 */
namespace Settlings.Shared.Grid;

// Elevation adds to cost: a step up pays ClimbTicks per level gained,
// downhill DescendTicks per level. Cliffs (|step| > MaxWalkStep) are impassable.
public static class WalkTiming
{
    public const int ClimbTicks = 2;
    public const int DescendTicks = 1;
    public const int MaxWalkStep = 3;

    public const int BoatTicks = 4;

    public static int StepTicks(HexMap map, HexCoord from, HexCoord to) => StepTicks(map, map.IndexOf(from), map.IndexOf(to));

    public static int StepTicks(HexMap map, int from, int to)
    {
        // The base cost comes from the destination tile. The source tile only affects the cost
        // through altitude.
        int ticks = TerrainRules.WalkTicks(map.TerrainAt(to));
        if (ticks == TerrainRules.Impassable) return ticks;
        Wear worn = map.WearAt(to);
        // Wear can only lower the cost, never raise it.
        if (worn != Wear.None) ticks = Math.Min(ticks, PathRules.WalkTicks(worn));
        int step = map.AltitudeAt(to) - map.AltitudeAt(from);
        if (Math.Abs(step) > MaxWalkStep) return TerrainRules.Impassable;
        // With a base cost of 3, climbing 2 levels costs 3 + 2 * 2 = 7 and descending 2 levels
        // costs 3 + 2 = 5. A difference of 4 levels has already returned Impassable.
        return ticks + (step > 0 ? step * ClimbTicks : -step);
    }

    public static bool Sailable(Terrain terrain) => terrain is Terrain.Water;

    /// <summary>
    /// Boats pay a flat BoatTicks between two water tiles and ignore pace and altitude. For beasts,
    /// the Impassable sentinel is returned unscaled so it stays -1 instead of becoming -4.
    /// </summary>
    public static int StepTicks(HexMap map, int from, int to, WalkPace pace, Mover mover) => mover switch
    {
        Mover.Boat => Sailable(map.TerrainAt(from)) && Sailable(map.TerrainAt(to)) ? BoatTicks : TerrainRules.Impassable,
        Mover.Beast => StepTicks(map, from, to, pace) is
        TerrainRules.Impassable and var impassable ? impassable : StepTicks(map, from, to, pace) * BeastSlowness,
        _ => StepTicks(map, from, to, pace),
    };

    public static int StepTicks(HexMap map, int from, int to, WalkPace pace)
    {
        int ticks = StepTicks(map, from, to);
        if (ticks == TerrainRules.Impassable) return ticks;
        // Integer division rounds up. A 7-tick step with Swift gives (14 + 2) / 3 = 5. When both
        // flags are set they apply in turn: 5 with Brisk gives (25 + 5) / 6 = 5.
        if ((pace & WalkPace.Swift) != 0) ticks = (ticks * SwiftNumerator + SwiftDenominator - 1) / SwiftDenominator;
        if ((pace & WalkPace.Brisk) != 0) ticks = (ticks * BriskNumerator + BriskDenominator - 1) / BriskDenominator;
        return ticks;
    }

    public static bool CanStep(HexMap map, HexCoord from, HexCoord to) => StepTicks(map, from, to) != TerrainRules.Impassable;

    // 2/3 and 5/6, rounded up: times stay whole ticks over a tile's cost.
    public const int SwiftNumerator = 2, SwiftDenominator = 3;
    public const int BriskNumerator = 5, BriskDenominator = 6;

    public const int BeastSlowness = 4;

    public static WalkPosition PositionAt(HexMap map, HexCoord start, int startTick, ReadOnlySpan<HexDirection> path, int tick, WalkPace pace = WalkPace.Normal)
    {
        WalkCursor cursor = WalkCursor.At(start, startTick);
        return PositionAt(map, start, startTick, path, tick, ref cursor, pace);
    }

    // `tick` must be monotonic between calls; a rewind restarts the walk.
    public static WalkPosition PositionAt(HexMap map, HexCoord start, int startTick, ReadOnlySpan<HexDirection> path, int tick, ref WalkCursor cursor, WalkPace pace = WalkPace.Normal)
    {
        // The walk restarts from the start tile if the tick goes backwards or the cursor points
        // past the path's end.
        if (tick < cursor.Tick || cursor.Step > path.Length) cursor = WalkCursor.At(start, startTick);
        HexCoord tile = cursor.Tile;
        int time = cursor.Tick;

        for (int i = cursor.Step; i < path.Length; i++)
        {
            HexCoord next = tile.Neighbor(path[i]);
            int arrive = time + StepTicks(map, map.IndexOf(tile), map.IndexOf(next), pace);
            // A tick equal to arrive already counts as the next tile, which matches the half-open
            // step range.
            if (tick < arrive)
            {
                cursor = new WalkCursor(i, tile, time);
                return new WalkPosition(tile, next, time, arrive);
            }
            tile = next;
            time = arrive;
        }
        // Past the end, the position is Arrived with a zero-length step. Setting the cursor's step
        // to path.Length makes later calls skip the loop.
        cursor = new WalkCursor(path.Length, tile, time);
        return new WalkPosition(tile, tile, time, time);
    }

    // Per-tick work in planner sight: the cost of each path step, and the
    // position read from those.
    public static void StepCosts(HexMap map, HexCoord start, ReadOnlySpan<HexDirection> path, WalkPace pace, Span<byte> costs, Mover mover = Mover.Walker)
    {
        HexCoord tile = start;
        for (int i = 0; i < path.Length; i++)
        {
            HexCoord next = tile.Neighbor(path[i]);
            // Each cost is cast to byte, and costs must hold at least path.Length entries.
            costs[i] = (byte)StepTicks(map, map.IndexOf(tile), map.IndexOf(next), pace, mover);
            tile = next;
        }
    }

    /// <summary>
    /// Does the same walk as the map-based overload, but uses precomputed costs, which must come
    /// from the same start and path.
    /// </summary>
    public static WalkPosition PositionAt(HexCoord start, int startTick, ReadOnlySpan<HexDirection> path, ReadOnlySpan<byte> costs, int tick, ref WalkCursor cursor)
    {
        if (tick < cursor.Tick || cursor.Step > path.Length) cursor = WalkCursor.At(start, startTick);
        HexCoord tile = cursor.Tile;
        int time = cursor.Tick;

        for (int i = cursor.Step; i < path.Length; i++)
        {
            HexCoord next = tile.Neighbor(path[i]);
            int arrive = time + costs[i];
            if (tick < arrive)
            {
                cursor = new WalkCursor(i, tile, time);
                return new WalkPosition(tile, next, time, arrive);
            }
            tile = next;
            time = arrive;
        }
        cursor = new WalkCursor(path.Length, tile, time);
        return new WalkPosition(tile, tile, time, time);
    }

    /// <summary>
    /// Adds up walker step costs along the whole path. This equals the step start tick of the final
    /// position that PositionAt returns.
    /// </summary>
    public static int ArrivalTick(HexMap map, HexCoord start, int startTick, ReadOnlySpan<HexDirection> path, WalkPace pace = WalkPace.Normal)
    {
        HexCoord tile = start;
        int time = startTick;
        foreach (HexDirection dir in path)
        {
            HexCoord next = tile.Neighbor(dir);
            time += StepTicks(map, map.IndexOf(tile), map.IndexOf(next), pace);
            tile = next;
        }
        return time;
    }
}
