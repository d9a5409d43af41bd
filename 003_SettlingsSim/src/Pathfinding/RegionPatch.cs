using Settlings.Shared.Grid;

namespace Settlings.Sim.Pathfinding;

/// <summary>The shared mechanics of patching a region map as tiles toggle. The caller classifies the
/// tiles, these routines propagate the labels.</summary>
static class RegionPatch
{
    // How far beyond the changed tiles' own span a re-join flood may walk before giving up.
    const int Margin = 8;

    /// <summary>Unlabels the blocked tiles and checks that each neighbouring region still holds together
    /// nearby. Returns false if it can't tell, so the caller must Rebuild instead.</summary>
    public static bool Block(HexMap map, int[] region, IReadOnlyList<HexCoord> tiles, out int vanished)
    {
        vanished = 0;
        if (tiles.Count == 0)
        {
            return true;
        }

        // Tile indices, not coordinates.
        var members = new HashSet<int>(tiles.Select(map.IndexOf));
        // Labels the blocked tiles held before they were cleared; one with no ring entry left has
        // disappeared.
        var labels = members.Select(i => region[i]).Where(label => label > 0).ToHashSet();

        // The blocked tiles' steppable, labelled neighbours, grouped by region: each group must
        // still join up without the blocked tiles.
        var ring = new Dictionary<int, List<HexCoord>>();
        foreach (var tile in tiles)
        {
            foreach (var direction in HexDirections.All)
            {
                var n = tile.Neighbor(direction);
                // Only neighbours reachable by a real step join the ring, so cliffs or other
                // non-steps do not count as adjacency.
                if (!(map.Contains(n) && !members.Contains(map.IndexOf(n)) && (region[map.IndexOf(n)] is var label && label > 0) && WalkTiming.CanStep(map, tile, n)))
                {
                    continue;
                }

                if (!ring.TryGetValue(label, out var found))
                {
                    ring[label] = found = [];
                }

                found.Add(n);
            }
        }

        foreach (var member in members)
        {
            region[member] = 0;
        }

        vanished = labels.Count(label => !ring.ContainsKey(label));
        var centre = tiles[0];
        // The flood stays within a disc around the first tile, so it runs in bounded time; a
        // region rejoining only by a longer detour is reported as unknown, not as split.
        var bound = tiles.Max(t => HexCoord.Distance(centre, t)) + Margin;
        foreach (var (label, edge) in ring)
        {
            var remaining = edge.ToHashSet();
            // Flood from one ring tile; every other ring tile of the same label must be reached
            // for the region to count as whole.
            var seen = new HashSet<HexCoord> { edge[0] };
            var queue = new Queue<HexCoord>([edge[0]]);
            remaining.Remove(edge[0]);
            while (remaining.Count > 0 && queue.TryDequeue(out var at))
            {
                foreach (var direction in HexDirections.All)
                {
                    var n = at.Neighbor(direction);
                    if (!(map.Contains(n) && HexCoord.Distance(centre, n) <= bound && region[map.IndexOf(n)] == label && seen.Add(n)) || !WalkTiming.CanStep(map, at, n))
                    {
                        continue;
                    }

                    remaining.Remove(n);
                    queue.Enqueue(n);
                }
            }

            if (remaining.Count > 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Returns false if the freed tiles would join two regions, so the caller must Rebuild instead.</summary>
    public static bool Free(HexMap map, int[] region, IReadOnlyList<HexCoord> tiles, Func<int, bool> open, Func<int, int, bool> joins, ref int nextLabel, out int created)
    {
        created = 0;
        var freed = new HashSet<HexCoord>(tiles.Where(t => open(map.IndexOf(t))));
        if (freed.Count == 0)
        {
            return true;
        }

        // Outside neighbours that this change joins must share a label. Two different labels would
        // merge regions, which is left to a Rebuild.
        var label = 0;
        var queue = new Queue<HexCoord>();
        foreach (var tile in freed)
        {
            foreach (var direction in HexDirections.All)
            {
                var n = tile.Neighbor(direction);
                if (!(map.Contains(n) && !freed.Contains(n) && (region[map.IndexOf(n)] is var existing && existing > 0 && joins(map.IndexOf(tile), map.IndexOf(n))) && WalkTiming.CanStep(map, tile, n)))
                {
                    continue;
                }

                // A second, different label means a merge, which would leave stale labels
                // elsewhere, so a full rebuild is asked for.
                if (label != 0 && existing != label)
                {
                    return false;
                }

                label = existing;
                queue.Enqueue(n);
            }
        }

        if (label != 0)
        {
            Spread(map, region, freed, queue, label, joins);
        }

        foreach (var tile in freed)
        {
            if (region[map.IndexOf(tile)] != 0)
            {
                continue;
            }

            // Freed tiles not reached from an existing region form new regions, one label per
            // connected group.
            region[map.IndexOf(tile)] = ++nextLabel;
            created++;
            Spread(map, region, freed, new Queue<HexCoord>([tile]), nextLabel, joins);
        }

        return true;
    }

    static void Spread(HexMap map, int[] region, HashSet<HexCoord> freed, Queue<HexCoord> queue, int label, Func<int, int, bool> joins)
    {
        while (queue.TryDequeue(out var tile))
        {
            foreach (var direction in HexDirections.All)
            {
                var n = tile.Neighbor(direction);
                // The flood stays inside the freed set; tiles outside keep the labels they have.
                if (!freed.Contains(n) || region[map.IndexOf(n)] != 0 || !joins(map.IndexOf(tile), map.IndexOf(n)) || !WalkTiming.CanStep(map, tile, n))
                {
                    continue;
                }

                region[map.IndexOf(n)] = label;
                queue.Enqueue(n);
            }
        }
    }
}
