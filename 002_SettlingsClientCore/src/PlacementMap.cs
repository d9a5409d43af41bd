using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

// What the chosen building could be placed on, visible: one dot for every hex in the window where it
// could go, holding the ground the server would level it to. Checked a budget of hexes at a time,
// and asked again only where the window or the world changed.
public sealed class PlacementMap
{
    // One lazy pass, spent over the frames that were drawn anyway.
    public void Update(
        ClientWorld world, BuildingType type, float minX, float minY, float maxX, float maxY,
        int budget = int.MaxValue, int turn = 0)
    {
        // Another world, building or turn starts over.
        if (!ReferenceEquals(world, _world) || type != _type || turn != _turn)
        {
            Clear();
            _world = world;
            _type = type;
            _turn = turn;
        }
        var changed = false;
        var versions = (world.FootprintsVersion, world.TreesVersion, world.TerritoryVersion, world.GroundVersion, world.VisibilityVersion, world.TerrainVersion);
        if (versions != _versions)
        {
            // Something it asks about changed: every hex has to be asked again.
            _versions = versions;
            _checked.Clear();
            changed = true;
        }
        // Columns are 10 world units apart; the window is narrowed inward to whole columns, so
        // partly shown edge columns are left out.
        var firstColumn = (int)MathF.Ceiling(minX / 10);
        var lastColumn = (int)MathF.Floor(maxX / 10);
        minX = firstColumn * 10f;
        maxX = lastColumn * 10f;
        // Rows are 16 units apart; the bottom edge is pushed 157.5 units further out, and both
        // ends are clamped to the map's rows.
        var frame = (firstColumn, lastColumn,
            Math.Max(0, (int)MathF.Floor(minY / HexLayout.RowHeight)),
            Math.Min(world.Map.Height - 1, (int)MathF.Ceiling((maxY + 157.5f) / HexLayout.RowHeight)));
        bool Outside(HexCoord t) => t.Y < frame.Item3 || t.Y > frame.Item4
            || (HexLayout.Center(t).Item1 is var centre && (centre < minX || centre > maxX));
        // The horizontal extent counts too: a window that moved sideways over the same rows leaves
        // columns behind that are no longer visible.
        if (frame != _area)
        {
            _area = frame;
            // Dots and checks that have left the window are dropped, so memory follows the visible
            // area rather than everything ever scrolled over.
            foreach (var k in _dots.Keys.Where(Outside).ToList())
                _dots.Remove(k);
            _checked.RemoveWhere(Outside);
            // Removing dots changes what is drawn, so this counts as a new version even if nothing
            // was removed.
            Version++;
            changed = true;
        }
        if (changed)
        {
            // The queue is rebuilt from scratch, skipping hexes already checked, so a window move
            // costs nothing for hexes still in view.
            _queue.Clear();
            _next = 0;
            for (var y = frame.Item3; y <= frame.Item4; y++)
            {
                var (first, last) = RowSpan(world.Map, y, minX, maxX);
                for (var x = first; x <= last; x++)
                    if (!_checked.Contains(new(x, y))) _queue.Add(new(x, y));
            }
        }
        while (budget > 0 && _next < _queue.Count)
        {
            var at = _queue[_next++];
            Checks++;
            _checked.Add(at);
            // A null grade means the building cannot go there; otherwise the dot holds the ground
            // the site would be levelled to.
            var grade = world.CanBuildAt(at, type, turn) ? Levelling.Grade(world.Map, type, world.Faction, at, turn) : (Ground?)null;
            // Only a dot that actually changed counts as a new version.
            var had = _dots.TryGetValue(at, out var before);
            if (grade is { } g)
            {
                if (!had || before != g)
                {
                    _dots[at] = g;
                    Version++;
                }
            }
            else if (had)
            {
                _dots.Remove(at);
                Version++;
            }
            // One unit of budget per hex checked, whatever the answer, so a frame's work is
            // bounded by the budget alone.
            budget--;
        }
    }

    public void Clear()
    {
        // Already clear: returning here keeps Version from rising on every call while nothing is
        // chosen.
        if (_type is null && _dots.Count == 0) return;
        _type = null;
        _world = null;
        _dots.Clear();
        _checked.Clear();
        _queue.Clear();
        _next = 0;
        // An area with a last row below its first can never equal a real frame, so the next Update
        // always rebuilds the queue.
        _area = (0, -1, 0, -1);
        Version++;
    }

    // The first and last hex of a row that fall in the window.
    private static (int First, int Last) RowSpan(HexMap map, int y, float minX, float maxX)
    {
        // Rows shift by half a hex (10 units) each, so the window's x range maps to a different
        // run of hex x per row.
        var lift = y * HexLayout.TileWidth / 2;
        var first = Math.Max(map.RowStart(y), (int)MathF.Ceiling((minX + lift) / HexLayout.TileWidth));
        var last = Math.Min(map.RowStart(y) + map.Width - 1, (int)MathF.Floor((maxX + lift) / HexLayout.TileWidth));
        return (first, last);
    }

    public IReadOnlyDictionary<HexCoord, Ground> Dots => _dots;
    public BuildingType? Type => _type;
    /// <summary>
    /// True once every queued hex has been checked; Update can then be skipped until the window or
    /// the world changes.
    /// </summary>
    public bool Complete => _next >= _queue.Count;
    public int Version { get; private set; }
    public long Checks { get; private set; }

    private readonly Dictionary<HexCoord, Ground> _dots = [];
    private readonly HashSet<HexCoord> _checked = [];
    private readonly List<HexCoord> _queue = [];
    private (int, int, int, int) _area = (0, -1, 0, -1);
    private int _next;
    private ClientWorld? _world;
    private BuildingType? _type;
    private int _turn;
    private (int, int, int, int, int, int) _versions;
}
