using System.Collections.Immutable;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>Where a workday stands and which way it faces at one tick.</summary>
/// <param name="Working">The worker draws at his post rather than stepping.</param>
/// <param name="FacesLeft">He faces the way his work base stands.</param>
public readonly record struct WorkPoseAt(
    WalkPosition Position, bool Working, bool FacesLeft);

/// <summary>Where a shared workday stands and which way it faces.</summary>
public static class WorkPose
{
    /// <summary>
    /// The point of the workday at one tick. The walk there and back follows the
    /// same tile route and tick counts, so a tile entered
    /// and the one held after it always tile the day. <paramref name="from"/> is
    /// the point he walks out from — the door on a first day, or the tile he stands
    /// on when a next day begins mid-walk.
    /// </summary>
    public static WorkPoseAt At(
        HexMap map, HexCoord door, WorkPoint point,
        int start, int end, int tick, HexCoord? from = null)
    {
        // The route starts at from when given, so a day begun mid-walk starts from where the
        // worker stands.
        var route = Route(from ?? door, door + point.Offset);
        door = from ?? door;
        // arrivals[i] is the tick offset at which tile i is reached, with arrivals[0] = 0.
        var arrivals = new int[route.Count];
        for (var i = 1; i < route.Count; i++)
        {
            arrivals[i] = arrivals[i - 1] + StepTicks(map, route[i - 1], route[i]);
        }

        var span = end - start;
        var far = route.Count - 1;
        // Walks back the far tile until going out and back takes at most half the span. With span
        // 100 and arrivals 0, 12, 24, 36, far stops at 24, since 2*24 = 48 fits under 50 and 72
        // does not.
        while (far > 0 && 2 * arrivals[far] > span / 2)
        {
            far--;
        }

        var halfWay = arrivals[far];
        var elapsed = tick - start;
        // Before the start, after the end, or with no step that fits, he stays at the door.
        // Working is true only strictly inside the span.
        if (elapsed <= 0 || elapsed >= span || far == 0)
        {
            return new WorkPoseAt(new WalkPosition(door, door, start, start),
                elapsed > 0 && elapsed < span, point.FacesLeft);
        }

        // Out leg first, then the held post, then the return leg, which starts halfWay before the
        // end so he is back exactly at end.
        return elapsed < halfWay
            ? Step(route, arrivals, start, elapsed, back: false)
            : elapsed >= span - halfWay
                ? Step(route, arrivals, end - halfWay, elapsed - (span - halfWay), back: true, far)
                : new WorkPoseAt(new WalkPosition(route[far], route[far], start + halfWay,
                    start + halfWay), Working: true, point.FacesLeft);
    }

    /// <summary>The step under way `t` ticks into a leg that began at `legStart`.</summary>
    private static WorkPoseAt Step(
        List<HexCoord> tiles, int[] ticks, int legStart, int t, bool back, int far = 0)
    {
        var index = 0;
        while (true)
        {
            // The return walks the same tiles in reverse, and its times mirror the out leg
            // measured back from arrivals[far].
            var leg = back ? far - index : index;
            var next = back ? leg - 1 : leg + 1;
            var start = back ? ticks[far] - ticks[leg] : ticks[leg];
            var end = back ? ticks[far] - ticks[next] : ticks[next];
            // There is no bound check: callers pass a t below the leg's length, so some step
            // always matches.
            if (t < end)
            {
                var from = HexLayout.Center(tiles[leg]).Item1;
                var to = HexLayout.Center(tiles[next]).Item1;
                // Facing comes from the screen x of the two tile centres, so he faces left when
                // the next tile is drawn further left.
                return new WorkPoseAt(
                    new WalkPosition(tiles[leg], tiles[next], legStart + start, legStart + end),
                    Working: false, FacesLeft: to < from);
            }

            index++;
        }
    }

    /// <summary>The tiles a man steps along to reach one from another — greedy, so deterministic.</summary>
    private static List<HexCoord> Route(HexCoord door, HexCoord target)
    {
        var tiles = new List<HexCoord> { door };
        var at = door;
        // Each step goes to the first neighbour that is strictly closer in HexDirections order. On
        // a hex grid some neighbour is always one closer, so the loop ends.
        while (at != target)
        {
            var step = at;
            foreach (var direction in HexDirections.All)
            {
                var neighbor = at + HexDirections.Offset(direction);
                if (HexCoord.Distance(neighbor, target) < HexCoord.Distance(step, target))
                {
                    step = neighbor;
                }
            }

            tiles.Add(at = step);
        }

        return tiles;
    }

    /// <summary>The ticks entering `to` from `from` costs — a grass step where the walk can't be timed.</summary>
    private static int StepTicks(HexMap map, HexCoord from, HexCoord to) =>
        map.Contains(from) && map.Contains(to)
            ? WalkTiming.StepTicks(map, from, to) is var t && t != -1 ? t
                : Settlings.Shared.Grid.TerrainRules.Info(Settlings.Shared.Grid.Terrain.Grass).WalkTicks
            : Settlings.Shared.Grid.TerrainRules.Info(Settlings.Shared.Grid.Terrain.Grass).WalkTicks;
}
