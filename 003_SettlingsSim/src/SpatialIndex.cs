using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>
/// Lets "who or what is near here?" touch the sectors around the point instead of every
/// member in the world.
///
/// Answers are the nearest member within the range, ties resolved to the lowest Id, because
/// a replay stores what the game did and a changed answer is a different game.
/// </summary>
public sealed class SpatialIndex
{
    /// <summary>The width and height of a sector, in tiles.</summary>
    public const int SectorSize = 16;

    private readonly int _sectorsX;
    private readonly int _sectorsY;
    private readonly List<int>[] _sectors;

    /// <summary>
    /// Where each member is, so that removing one finds it without scanning its sector; -1
    /// for an Id that is not a member. The array grows with the Ids added.
    /// </summary>
    private int[] _sectorOf = [];

    /// <summary>Its place in that sector, so that removing it can move the last one into the gap.</summary>
    private int[] _slotOf = [];

    private HexCoord[] _tileOf = [];

    public SpatialIndex(int mapWidth, int mapHeight)
    {
        // Rounds up, so a part-sector at the edge still gets a sector of its own.
        _sectorsX = (mapWidth + SectorSize - 1) / SectorSize;
        _sectorsY = (mapHeight + SectorSize - 1) / SectorSize;
        _sectors = new List<int>[_sectorsX * _sectorsY];
        for (var i = 0; i < _sectors.Length; i++) _sectors[i] = [];
    }

    public int Count { get; private set; }

    public bool Contains(int id) => id < _sectorOf.Length && _sectorOf[id] >= 0;

    public void Add(int id, HexCoord tile)
    {
        EnsureCapacity(id);
        // Adding an id twice would leave it listed in two sectors.
        if (_sectorOf[id] >= 0) throw new InvalidOperationException($"Id {id} is already indexed.");

        // Assumes the tile is on the map; no clamp is applied here, unlike in FindNearest.
        var sector = SectorIndex(tile.X / SectorSize, tile.Y / SectorSize);
        var members = _sectors[sector];
        _sectorOf[id] = sector;
        _slotOf[id] = members.Count;
        _tileOf[id] = tile;
        members.Add(id);
        Count++;
    }

    /// <summary>Removes the id if it is a member.</summary>
    public void RemoveIfPresent(int id)
    {
        if (Contains(id)) Remove(id);
    }

    public void Move(int id, HexCoord tile)
    {
        if (Contains(id)) Remove(id);
        Add(id, tile);
    }

    public void Remove(int id)
    {
        if (!Contains(id)) throw new InvalidOperationException($"Id {id} is not indexed.");

        var members = _sectors[_sectorOf[id]];
        var slot = _slotOf[id];
        // Swap-remove keeps removal O(1). The order inside a sector changes, which is harmless
        // because ties are decided by Id and not by order.
        var last = members[^1];
        members[slot] = last;
        _slotOf[last] = slot;
        members.RemoveAt(members.Count - 1);
        _sectorOf[id] = -1;
        Count--;
    }

    /// <summary>
    /// The nearest member of the index within the given distance, or -1.
    /// </summary>
    public int FindNearest(HexCoord origin, int maxDistance) =>
        FindNearest(origin, maxDistance, regions: null, region: 0);

    /// <summary>
    /// The nearest member within the given distance whose tile lies in <paramref name="region"/>
    /// (any member when <paramref name="regions"/> is null) and that <paramref name="accept"/>
    /// allows, or -1.
    /// </summary>
    public int FindNearest(
        HexCoord origin, int maxDistance, Pathfinding.IRegionMap? regions, int region,
        Func<int, bool>? accept = null)
    {
        var nearest = -1;
        var nearestDistance = int.MaxValue;
        // The origin is clamped, so a point off the map still starts from the nearest sector.
        var originX = Math.Clamp(origin.X / SectorSize, 0, _sectorsX - 1);
        var originY = Math.Clamp(origin.Y / SectorSize, 0, _sectorsY - 1);

        for (var ring = 0; ; ring++)
        {
            // A sector in ring r holds nothing nearer than (r - 1) sector widths plus one;
            // stop once that is out of range or farther than the best found.
            var ringMinDistance = ring == 0 ? 0 : ((ring - 1) * SectorSize + 1);
            if (ringMinDistance > maxDistance || ringMinDistance > nearestDistance) break;
            // Past both sector counts no ring can reach a sector, so the search ends even when
            // nothing lies within range.
            if (ring > _sectorsX && ring > _sectorsY) break;

            for (var sy = originY - ring; sy <= originY + ring; sy++)
            {
                if ((uint)sy >= _sectorsY) continue;

                var edge = sy == originY - ring || sy == originY + ring;
                // In the middle rows only the two end sectors belong to this ring, so the step
                // jumps from the left end straight to the right.
                var step = edge || ring == 0 ? 1 : 2 * ring;
                for (var sx = originX - ring; sx <= originX + ring; sx += step)
                {
                    if ((uint)sx >= _sectorsX) continue;

                    foreach (var id in _sectors[SectorIndex(sx, sy)])
                    {
                        var distance = HexCoord.Distance(origin, _tileOf[id]);
                        if (distance > maxDistance) continue;
                        if (regions is not null && regions.RegionOf(_tileOf[id]) != region) continue;
                        if (accept is not null && !accept(id)) continue;
                        // The lowest Id wins a tie.
                        if (distance < nearestDistance || (distance == nearestDistance && id < nearest))
                        {
                            nearest = id;
                            nearestDistance = distance;
                        }
                    }
                }
            }
        }

        return nearest;
    }

    private int SectorIndex(int x, int y) => (y * _sectorsX) + x;

    private void EnsureCapacity(int id)
    {
        if (id < _sectorOf.Length) return;

        // Doubling keeps repeated growth amortised. New slots are set to -1 so they do not read as
        // sector 0.
        var size = Math.Max(id + 1, _sectorOf.Length * 2);
        var old = _sectorOf.Length;
        Array.Resize(ref _sectorOf, size);
        Array.Resize(ref _slotOf, size);
        Array.Resize(ref _tileOf, size);
        Array.Fill(_sectorOf, -1, old, size - old);
    }
}
