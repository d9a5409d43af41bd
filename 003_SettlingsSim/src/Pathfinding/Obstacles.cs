#region

using Settlings.Shared.Grid;

#endregion

namespace Settlings.Sim.Pathfinding;

/// <summary>The set of tiles a land path may not step onto, where a structure's body stands, and the set of
///     tiles a search should avoid.</summary>
/// <remarks>
///     <para>
///         <c>Changed</c> is how the ground map finds out, so it can patch its regions instead of rebuilding them.
///     </para>
/// </remarks>
public sealed class Obstacles(HexMap map)
{
    /// <summary>
    /// Indexed by tile index; any tile handed to Set or Avoid must be on the map, since IndexOf is
    /// used unchecked.
    /// </summary>
    private readonly bool[] _blocked = new bool[map.TileCount];
    private readonly bool[] _avoided = new bool[map.TileCount];

    public bool IsAvoided(int index) => _avoided[index];

    public void Avoid(IEnumerable<HexCoord> tiles, bool avoid)
    {
        foreach (HexCoord tile in tiles) _avoided[map.IndexOf(tile)] = avoid;
    }

    /// <summary>How long an avoided tile stays read around before it is forgotten.</summary>
    public const int AvoidTicks = 24;

    /// <summary>Bumped with every change to the blocked set, so consumers can compare it to what their own
    ///     copy was built from.</summary>
    public int Version { get; private set; }

    /// <summary>What the set has just been told about, and what happened: raised where the set changes, never on a read.</summary>
    public event Action<IReadOnlyList<HexCoord>, bool> Changed;

    public bool IsBlocked(int index) => _blocked[index];

    public bool IsBlocked(HexCoord tile) => map.Contains(tile) && _blocked[map.IndexOf(tile)];

    public void Block(IEnumerable<HexCoord> tiles) => Set(tiles, true);

    public void Free(IEnumerable<HexCoord> tiles) => Set(tiles, false);

    private void Set(IEnumerable<HexCoord> tiles, bool blocked)
    {
        // Copied to a list so the tiles are enumerated once and the handlers get exactly the tiles
        // that were set.
        List<HexCoord> changed = tiles.ToList();
        foreach (HexCoord tile in changed) _blocked[map.IndexOf(tile)] = blocked;
        // Bumped even for an empty or unchanged set, so a version match proves only that nothing
        // was called.
        Version++;
        Changed?.Invoke(changed, blocked);
    }

    /// <summary>The ways out of a blocked tile: the unblocked tiles bordering the blocked component it belongs
    ///     to, reached by steps a walker can make. A tile that is not blocked is its own way out.</summary>
    public List<HexCoord> WaysOut(HexCoord tile)
    {
        if (!IsBlocked(tile)) return [tile];

        // A structure's body can span many tiles, so this searches its whole blocked component.
        var ways = new List<HexCoord>();
        // A neighbour counts as seen only once a step to it is allowed, so another blocked tile can
        // still reach it later.
        var seen = new HashSet<HexCoord> { tile };
        var queue = new Queue<HexCoord>([tile]);
        while (queue.TryDequeue(out HexCoord current))
        {
            foreach (HexDirection direction in HexDirections.All)
            {
                HexCoord next = current.Neighbor(direction);
                if (!map.Contains(next) || !WalkTiming.CanStep(map, current, next) || !seen.Add(next)) continue;

                // The search walks on through blocked tiles and stops at the first open one, so
                // only the edge of the component is returned.
                if (IsBlocked(next)) queue.Enqueue(next);
                else ways.Add(next);
            }
        }

        return ways;
    }
}
