using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>
/// The rivers of a generated map. Rivers rise near the cities and at some of the peaks, run downhill,
/// and are then led on to water or the map's edge, winding where the ground is level. Fords break
/// them up at regular intervals, and their beds are lowered so no river climbs on its way down.
/// </summary>
public static class RiverGenerator
{
    /// <summary>Tiles between fords on the open map - close enough to cross, far enough to find.</summary>
    public const int FordSpacing = 28;

    /// <summary>Fewest tiles beyond a city's radius that a river rises.</summary>
    public const int SourceMinBeyond = 6;

    /// <summary>Farthest a river rises from its city.</summary>
    public const int SourceMaxBeyond = 20;

    /// <summary>Tiles along the course between meander anchors.</summary>
    const int MeanderSpacing = 12;

    /// <summary>How far a meander swings from the course.</summary>
    const int MeanderSwing = 6;

    /// <summary>Greatest altitude difference along a stretch of course that is still level enough to meander.</summary>
    const int FlatDrop = 2;

    /// <summary>Cost of a clear tile.</summary>
    const int StepCost = 10;

    /// <summary>Extra cost for each unit of altitude a step climbs.</summary>
    const int CutCostPerAltitude = 40;

    /// <summary>Most a tile's wiggle noise adds to its cost, so the river winds rather than running straight.</summary>
    const int WiggleCost = 45;

    /// <summary>Least altitude a descent drops with each step.</summary>
    const int DescentDrop = 1;

    /// <summary>How far the river may search before giving up on reaching the rest of the map.</summary>
    const int SearchBudget = 200_000;

    /// <summary>Tiles between fords within a city's home radius.</summary>
    public const int HomeFordSpacing = 8;

    /// <summary>
    /// Cut rivers into the map, altering its terrain and altitude. Rivers rise near each city and at
    /// some of the peaks, descend, and are led on to water or the map's edge, keeping clear of the
    /// cities' starting positions.
    /// </summary>
    public static List<HexCoord[]> Generate(
        HexMap map, IReadOnlyList<HexCoord> starts, int clearRadius, ulong seed, int homeRadius = 0)
    {
        // The home radius is never smaller than the clear radius, so a source chosen outside home
        // ground is always outside the cleared ground too.
        homeRadius = Math.Max(homeRadius, clearRadius);

        var random = new Pcg32(seed, 13);
        // The wiggle noise is drawn before the sources, so any change to this order changes every
        // river made from a seed.
        var wiggle = new AltitudeGenerator.ValueNoise(map, 4, ref random);

        var sources = new List<HexCoord>();
        foreach (var start in starts)
            if (SourceNear(map, start, homeRadius, ref random, tile =>
                starts.Any(s => HexCoord.Distance(s, tile) <= homeRadius)) is { } source)
                sources.Add(source);

        // About half of the peaks are taken, and only those clear of every city's home ground.
        foreach (var peak in Peaks(map))
            if (random.Next(2) == 0 && !starts.Any(s => HexCoord.Distance(s, peak) <= homeRadius))
                sources.Add(peak);

        var altitude = new int[map.TileCount];
        for (var i = 0; i < altitude.Length; i++) altitude[i] = map.AltitudeAt(i);
        var steps = AltitudeGenerator.Steps(map);

        var router = new Router(map, altitude, wiggle, tile => starts.Any(s => HexCoord.Distance(s, tile) <= clearRadius));

        var rivers = new List<HexCoord[]>();
        foreach (var source in sources)
        {
            if (IsWater(map, source)) continue;

            // Down the slope, then on to water or the map's edge, winding where it can.
            var head = Descent(map, source, router.NearStart);
            // A descent that ends in water keeps that tile in its path; it is dropped here so the
            // river stops just before the water it joins.
            if (IsWater(map, head[^1])) head = head[..^1];
            if (head.Length == 0) continue;
            // A head already on the edge is a finished course of one tile. Otherwise the search
            // avoids everything beside the head except its last tile, so the rest of the river
            // cannot fold back alongside it.
            HexCoord[]? course = router.AtEdge(head[^1]) ? [head[^1]] : router.ToWater(head[^1], tile => head.Take(head.Length - 1).Any(h => HexCoord.Distance(h, tile) <= 1));
            if (course is null) continue;

            var meander = Meander(map, router, course, random.Next(2) == 0 ? 1 : -1, head);
            // A meander is only kept when no two separated tiles of the whole river touch, because
            // touching tiles would merge into a block of water.
            if (meander is not null && SingleLine(head, meander)) course = meander;
            // The course starts with the head's last tile, so the first tile is skipped to avoid
            // repeating it.
            var river = head.Concat(course.Skip(1)).ToArray();

            // Fords at regular intervals along the river, and more often within a city's home ground.
            var runAtHome = 0;
            for (var i = 0; i < river.Length; i++)
            {
                // The home count only runs when the home radius reaches beyond the clear radius,
                // and it resets to zero whenever the river leaves home ground. With a spacing of
                // 8, the 4th, 12th and 20th home tiles in a run become fords.
                runAtHome = starts.Any(s => HexCoord.Distance(s, river[i]) <= homeRadius) && homeRadius > clearRadius ? runAtHome + 1 : 0;
                // On the open map, tiles 14, 42, 70 and so on are fords, which sets them half a
                // spacing away from the source.
                map[river[i]] = i % FordSpacing == FordSpacing / 2 || runAtHome % HomeFordSpacing == HomeFordSpacing / 2
                    ? Terrain.Shallows : Terrain.Water;
            }

            rivers.Add(river);
        }

        // Lower each river bed so it never climbs on its way down, and let the slope limiter settle
        // the ground around it, until both agree.
        do
        {
            foreach (var river in rivers)
            {
                var waterLevel = int.MaxValue;
                foreach (var tile in river)
                {
                    // Each river's bed only steps down from its source: the running minimum means
                    // a tile is never set higher than any tile upstream of it.
                    var index = map.IndexOf(tile);
                    waterLevel = Math.Min(waterLevel, altitude[index]);
                    altitude[index] = waterLevel;
                }
            }
        }
        while (AltitudeGenerator.LimitSlopes(map, altitude, steps));

        for (var i = 0; i < altitude.Length; i++) map.SetAltitudeAt(i, altitude[i]);

        return rivers;
    }

    /// <summary>True when a river is a single line: no two separated parts of it close enough to merge into a block of water.</summary>
    static bool SingleLine(HexCoord[] head, HexCoord[] rest)
    {
        var river = head.Concat(rest.Skip(1)).ToArray();
        for (var i = 0; i < river.Length; i++)
            for (var j = i + 2; j < river.Length; j++)
                if (HexCoord.Distance(river[i], river[j]) <= 1) return false;
        return true;
    }

    static bool IsWater(HexMap map, HexCoord tile) => map[tile] is Terrain.Shallows or Terrain.Water;

    /// <summary>Follow a source downhill, always to the lowest lower neighbour, until it reaches water or can go no further.</summary>
    static HexCoord[] Descent(HexMap map, HexCoord source, Func<HexCoord, bool> nearStart)
    {
        var path = new List<HexCoord> { source };
        while (true)
        {
            var tile = path[^1];
            if (path.Count > 1 && IsWater(map, tile)) break;

            HexCoord? next = null;
            // A step must drop by at least DescentDrop. Once a candidate is found the limit falls
            // to its altitude, so a later neighbour replaces it only when strictly lower, and the
            // first lowest direction wins ties.
            var limit = map.Altitude(tile) - DescentDrop;
            foreach (var direction in HexDirections.All)
            {
                var step = tile.Neighbor(direction);
                if (!map.Contains(step) || nearStart(step) || map.Altitude(step) > limit) continue;
                // The tile just before this one is skipped; any other earlier tile rules out a
                // step beside it, so the descent never touches itself.
                if (path.Take(path.Count - 1).Any(p => HexCoord.Distance(p, step) <= 1)) continue;
                if (next is null || map.Altitude(step) < map.Altitude(next.Value))
                {
                    next = step;
                    limit = map.Altitude(step);
                }
            }

            if (next is null) break;
            path.Add(next.Value);
        }
        return path.ToArray();
    }

    /// <summary>
    /// A winding version of a course: anchors set to alternate sides of it every MeanderSpacing tiles
    /// where the ground is level, linked up in turn and then led on to water. Anchors that are already
    /// joined to the river or cannot be reached are passed over. Null when no anchor fits or the
    /// river cannot reach water.
    /// </summary>
    static HexCoord[]? Meander(HexMap map, Router router, HexCoord[] course, int side, HexCoord[] head)
    {
        var anchors = new List<HexCoord>();
        for (var i = MeanderSpacing; i < course.Length - MeanderSpacing; i += MeanderSpacing)
        {
            var before = course[i - MeanderSwing];
            var after = course[i + MeanderSwing];
            // The course's own tiles MeanderSwing steps either side of an anchor point must differ
            // by no more than FlatDrop in altitude. A steeper stretch gets no anchor there.
            if (Math.Abs(router.Altitude(before) - router.Altitude(after)) > FlatDrop) continue;

            var anchor = Aside(course[i], before, after, side * MeanderSwing);
            if (map.Contains(anchor) && !IsWater(map, anchor) && !router.NearStart(anchor))
            {
                anchors.Add(anchor);
                // The side flips only after an anchor is kept, so kept anchors always alternate.
                side = -side;
            }
        }
        if (anchors.Count == 0) return null;

        var river = new List<HexCoord> { course[0] };
        var used = new HashSet<HexCoord>(head) { course[0] };    // tiles some river touches - joined to rather than crossed

        // A tile counts as joined when the river already holds it or borders it, the river's own last tile aside.
        bool Joined(HexCoord tile)
        {
            if (used.Contains(tile)) return true;
            foreach (var direction in HexDirections.All)
            {
                var around = tile.Neighbor(direction);
                // The river's last tile borders the next step it takes, so it is left out;
                // otherwise every path would count as joined straight away.
                if (around != river[^1] && used.Contains(around)) return true;
            }
            return false;
        }

        foreach (var anchor in anchors)
        {
            if (Joined(anchor)) continue;
            // When an anchor cannot be reached, the river stays where it was and moves on to the
            // next anchor.
            if (router.ToTile(river[^1], anchor, Joined) is not { } swing) continue;
            foreach (var step in swing.Skip(1)) { river.Add(step); used.Add(step); }
        }

        if (router.ToWater(river[^1], Joined) is not { } rejoin) return null;
        river.AddRange(rejoin.Skip(1));

        return river.ToArray();
    }

    /// <summary>The tile lying offset units across the line from before to after, measured from at in the plane of the hexes.</summary>
    /// <param name="at">The tile nearest the point on the line.</param>
    /// <param name="before">One end of the line.</param>
    /// <param name="after">The other end.</param>
    /// <param name="offset">How far across, its sign choosing the side.</param>
    static HexCoord Aside(HexCoord at, HexCoord before, HexCoord after, int offset)
    {
        var (bx, by) = Plane(before);
        var (ax, ay) = Plane(after);
        var dx = ax - bx;
        var dy = ay - by;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // When before and after share a position there is no direction to measure across, so the
        // anchor stays on the course.
        if (length < 1e-9) return at;

        var (px, py) = Plane(at);
        var nx = px - dy / length * offset;
        var ny = py + dx / length * offset;
        // The rest turns a plane point back into cube coordinates and rounds it to a hex. The
        // component furthest from its rounded value is recomputed from the other two, so x + y + z
        // stays zero.
        var rows = ny / (Math.Sqrt(3) / 2);
        var exact = nx + rows / 2;
        var x = exact;
        var y = -rows;
        var z = rows - exact;
        var rx = Math.Round(x);
        var ry = Math.Round(y);
        var rz = Math.Round(z);
        var xd = Math.Abs(rx - x);
        var yd = Math.Abs(ry - y);
        var zd = Math.Abs(rz - z);
        if (xd > yd && xd > zd) rx = -ry - rz;
        else if (yd > zd) ry = -rx - rz;
        // The inverse of Plane: X is the cube x and Y is the negated cube y.
        return new((int)rx, (int)-ry);
    }

    /// <summary>A land or forest tile some way beyond the given radius from a city, away from every city, or null.</summary>
    static HexCoord? SourceNear(HexMap map, HexCoord start, int clearRadius, ref Pcg32 random, Func<HexCoord, bool> nearStart)
    {
        for (var attempt = 0; attempt < 40; attempt++)
        {
            // The distance lies between clearRadius + 6 and clearRadius + 20 inclusive. Because
            // the walk turns, the actual hex distance can come out shorter.
            var distance = clearRadius + random.Next(SourceMinBeyond, SourceMaxBeyond + 1);
            var tile = start;
            var direction = (HexDirection)random.Next(HexDirections.Count);

            // Walk out along one direction and then the next, so sources are spread about the city.
            var sideways = (HexDirection)(((byte)direction + 1) % HexDirections.Count);
            var turnIndex = random.Next(distance + 1);
            for (var step = 0; step < turnIndex; step++) tile = tile.Neighbor(direction);
            for (var step = turnIndex; step < distance; step++) tile = tile.Neighbor(sideways);

            // After 40 failed attempts the city gets no river.
            if (map.Contains(tile) && map[tile] is Terrain.Meadow or Terrain.Grass && !nearStart(tile)) return tile;
        }
        return null;
    }

    /// <summary>
    /// Mountain and snow tiles that are the highest within three tiles, at least SourceMinBeyond
    /// tiles apart.
    /// </summary>
    static List<HexCoord> Peaks(HexMap map)
    {
        var peaks = new List<HexCoord>();
        for (var i = 0; i < map.TileCount; i++)
        {
            var tile = map.CoordOf(i);
            if (map.TerrainAt(i) is not (Terrain.Mountain or Terrain.Snow)) continue;
            var height = map.AltitudeAt(i);

            var isPeak = true;
            for (var dy = -3; dy <= 3 && isPeak; dy++)
                for (var dx = -3; dx <= 3 && isPeak; dx++)
                {
                    var other = tile + new HexCoord(dx, dy);
                    // A neighbour of equal height does not stop a tile being a peak, so on a flat
                    // top the first such tile in index order is taken. Later equal tiles closer
                    // than SourceMinBeyond are then skipped.
                    if (other != tile && map.Contains(other) && HexCoord.Distance(tile, other) <= 3 && map.Altitude(other) > height)
                        isPeak = false;
                }

            // Far enough from peaks already wanted, so their rivers do not run into one another.
            if (isPeak && peaks.All(p => HexCoord.Distance(p, tile) >= SourceMinBeyond)) peaks.Add(tile);
        }
        return peaks;
    }

    /// <summary>A tile's position in the plane, with neighbouring hexes a unit apart.</summary>
    internal static (double X, double Y) Plane(HexCoord tile) => (tile.X - tile.Y / 2.0, tile.Y * Math.Sqrt(3) / 2.0);

    /// <summary>
    /// Cheapest paths across the land, kept clear of the cities' starting positions, costed by how
    /// much each step climbs and by the wiggle noise of the ground.
    /// </summary>
    sealed class Router
    {
        readonly HexMap map;
        readonly int[] altitude;
        readonly AltitudeGenerator.ValueNoise wiggle;
        readonly Func<HexCoord, bool> nearStart;

        public Router(HexMap map, int[] altitude, AltitudeGenerator.ValueNoise wiggle, Func<HexCoord, bool> nearStart)
        { this.map = map; this.altitude = altitude; this.wiggle = wiggle; this.nearStart = nearStart; }

        public int Altitude(HexCoord tile) => altitude[map.IndexOf(tile)];

        public bool NearStart(HexCoord tile) => nearStart(tile);

        /// <summary>The cheapest path from the source to the tile before water, or to the map's edge.</summary>
        public HexCoord[]? ToWater(HexCoord source, Func<HexCoord, bool>? blocked) => Search(source, blocked,
            tile => IsWater(map, tile) ? Goal.Before : AtEdge(tile) ? Goal.At : Goal.No);

        /// <summary>Whether a tile lies at the edge of the map.</summary>
        public bool AtEdge(HexCoord tile) =>
            map.ColumnOf(tile) == 0 || tile.Y == 0 || map.ColumnOf(tile) == map.Width - 1 || tile.Y == map.Height - 1;

        /// <summary>The cheapest path between two tiles, for a meander swinging from one anchor to the next.</summary>
        public HexCoord[]? ToTile(HexCoord source, HexCoord target, Func<HexCoord, bool> blocked) =>
            Search(source, tile => blocked(tile) && tile != target || IsWater(map, tile), tile => tile == target ? Goal.At : Goal.No);

        /// <summary>Whether a tile ends a search, and whether the path then includes it or stops just before it.</summary>
        enum Goal { No, At, Before }

        /// <summary>
        /// A cheapest path from the source to a tile <paramref name="goal"/> accepts, avoiding the
        /// cities' starting positions and (when given) anything <paramref name="blocked"/> says is
        /// blocked, unless it is a goal reached just before it. Null when none is found within the
        /// search budget.
        /// </summary>
        HexCoord[]? Search(HexCoord source, Func<HexCoord, bool>? blocked, Func<HexCoord, Goal> goal)
        {
            var best = new Dictionary<int, int> { [map.IndexOf(source)] = 0 };
            var from = new Dictionary<int, int>();
            var queue = new PriorityQueue<int, int>();
            queue.Enqueue(map.IndexOf(source), 0);
            Span<HexCoord> neighbours = stackalloc HexCoord[HexDirections.All.Length];
            var searched = 0;
            // The budget counts every entry taken from the queue, stale ones included.
            while (queue.TryDequeue(out var index, out var cost) && searched++ < SearchBudget)
            {
                // A tile can be queued several times; entries costlier than the best known cost
                // are stale.
                if (cost > best[index]) continue;
                var tile = map.CoordOf(index);
                // The source is never a goal, so a search that starts on a goal tile still moves
                // away from it.
                if (tile != source && goal(tile) is { } reached and not Goal.No)
                    return Path(from, index, reached == Goal.At);
                var count = map.Neighbors(tile, neighbours);
                var hadFrom = from.TryGetValue(index, out var fromIndex);
                foreach (var around in neighbours[..count])
                {
                    // A blocked tile is still allowed when it is water the path stops just before.
                    // Tiles near a city's start are never allowed.
                    if (nearStart(around) || blocked is not null && blocked(around) && goal(around) != Goal.Before)
                        continue;
                    // Never step beside the tile this one was reached from, so the path does not double back on itself.
                    if (hadFrom && HexCoord.Distance(map.CoordOf(fromIndex), around) <= 1)
                        continue;
                    var step = map.IndexOf(around);
                    var cut = Math.Max(0, altitude[step] - altitude[index]);
                    var descent = Math.Abs(altitude[step] - altitude[index]);
                    // Climbing costs 40 per unit of altitude. The noise cost shrinks as the
                    // altitude difference grows, so a step of 3 in either direction carries at
                    // most a quarter of the wiggle cost.
                    var step_cost = StepCost + CutCostPerAltitude * cut
                        + (int)(WiggleCost * wiggle.At(around) / (1 + descent));
                    var total = cost + step_cost;
                    if (best.TryGetValue(step, out var known) && known <= total) continue;
                    best[step] = total;
                    from[step] = index;
                    queue.Enqueue(step, total);
                }
            }
            return null;
        }

        HexCoord[]? Path(Dictionary<int, int> from, int end, bool includeLast)
        {
            var path = new List<HexCoord>();
            var index = end;
            // With Goal.Before the end tile is left out, so the path stops on the tile next to the
            // water.
            if (includeLast) path.Add(map.CoordOf(index));
            while (from.TryGetValue(index, out var previous))
            { path.Add(map.CoordOf(previous)); index = previous; }
            path.Reverse();
            return path.ToArray();
        }
    }
}
