using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;

namespace Settlings.Server.Interest;

/// <summary>
/// Fog of war, decided once on the server, over a grid of 16x16-tile sectors.
/// Vision is a per-player *count* of coverage per sector: each source adds to the sectors around it and
/// removes again when it goes — so a sector is covered exactly while its count is positive, and a tick's
/// changes are the sectors that crossed zero. Sources are a player's sighted buildings, its lookouts and
/// its owned land. A player sees what it or an ally covers.
/// </summary>
public sealed class VisionMap
{
    /// <summary>How far a sighted building sees, in sectors around its own.</summary>
    public const int Radius = 4;
    /// <summary>How far owned land gives vision, in sectors around the sector it lies in.</summary>
    public const int TerritoryRadius = 2;
    /// <summary>How far a lookout sees, in sectors around its own — tighter than <see cref="Radius"/>.</summary>
    public const int ScoutRadius = 2;

    readonly World _world;
    // Per player, indexed by sector index: how many of its own vision sources currently cover it, whether
    // it is visible right now, and how many of this sector's tiles that player owns.
    readonly int[][] _coverage;
    /// <summary>
    /// The last published visibility. Recheck reports only changes against it.
    /// </summary>
    readonly bool[][] _seen;
    readonly int[][] _owned;
    // Scratch for RecountLand's per-tile tally, one slot per player; cleared before each tally.
    readonly int[] _ownedCounts;
    // What changed this tick, per player, read by the ClientViews and cleared on the next Update.
    readonly List<(int X, int Y)>[] _shown, _hidden;
    // Per player, the sectors whose coverage crossed zero this tick.
    readonly List<int>[] _touched;
    /// <summary>
    /// Keeps each index in _touched once, however many times it crosses zero in a tick.
    /// </summary>
    readonly HashSet<int>[] _touchedSet;
    /// <summary>
    /// Per lookout settler id: its owner and the sector it currently covers, so a move or removal
    /// uncovers exactly what was added.
    /// </summary>
    readonly Dictionary<int, (int Player, (int X, int Y) Sector)> _scouts = [];
    // Buildings currently giving vision, with the owner they count for — an ownership change uncovers
    // under the old owner and covers under the new one.
    readonly Dictionary<int, (int Player, HexCoord Tile)> _sources = [];

    public int SectorsX { get; }
    public int SectorsY { get; }

    public VisionMap(World world)
    {
        _world = world;
        // Ceiling division: 50 columns give (50+15)/16 = 4 sectors, the last one partly off the
        // map.
        SectorsX = (world.Map.Columns + Sectors.Size - 1) / Sectors.Size;
        SectorsY = (world.Map.Height + Sectors.Size - 1) / Sectors.Size;
        _coverage = new int[world.PlayerCount][];
        _seen = new bool[world.PlayerCount][];
        _owned = new int[world.PlayerCount][];
        _ownedCounts = new int[world.PlayerCount];
        _shown = new List<(int, int)>[world.PlayerCount];
        _hidden = new List<(int, int)>[world.PlayerCount];
        _touched = new List<int>[world.PlayerCount];
        _touchedSet = new HashSet<int>[world.PlayerCount];
        for (int player = 0; player < world.PlayerCount; player++)
        {
            _coverage[player] = new int[SectorsX * SectorsY];
            _seen[player] = new bool[SectorsX * SectorsY];
            _owned[player] = new int[SectorsX * SectorsY];
            _shown[player] = [];
            _hidden[player] = [];
            _touched[player] = [];
            _touchedSet[player] = [];
        }

        // Build the starting coverage, then reset the change lists so the first update reports only
        // what happens after construction.
        foreach (var building in world.Buildings)
            Refresh(building.Id);
        // Living lookouts already out cover their block.
        for (int id = 0; id < world.SettlerCount; id++)
        {
            var settler = world.GetSettler(id);
            if (!settler.Dead && Boats.LooksOut(settler.Kind)) AddScout(id, settler.Player, settler.Tile);
        }

        // Land already owned gives vision too.
        if (world.Territory is not null)
            for (int y = 0; y < SectorsY; y++)
                for (int x = 0; x < SectorsX; x++)
                    RecountLand((x, y));

        // Set directly rather than through Recheck, so the starting view lands in no Shown list.
        // Joining clients get it through the join frame instead.
        for (int player = 0; player < world.PlayerCount; player++)
            for (int index = 0; index < SectorsX * SectorsY; index++)
                _seen[player][index] = SeenBy(player, index);
        ClearChanges();
    }

    /// <summary>Whether this client's own vision has the sector visible this tick. Server-side fog is
    /// *enforced*, not advisory: see <see cref="ClientView"/>.</summary>
    public bool IsVisible(int player, (int X, int Y) sector) =>
        (uint)sector.X < (uint)SectorsX && (uint)sector.Y < (uint)SectorsY
            && _seen[player][sector.Y * SectorsX + sector.X];

    /// <summary>
    /// player must be a real player index; ClientView checks for spectators before calling.
    /// </summary>
    public bool IsVisible(int player, HexCoord tile) => IsVisible(player, Sectors.Of(tile));

    public IReadOnlyList<(int X, int Y)> Shown(int player) => _shown[player];
    public IReadOnlyList<(int X, int Y)> Hidden(int player) => _hidden[player];

    public IEnumerable<(int X, int Y)> VisibleSectors(int player)
    {
        for (int y = 0; y < SectorsY; y++)
            for (int x = 0; x < SectorsX; x++)
                if (_seen[player][y * SectorsX + x])
                    yield return (x, y);
    }

    /// <summary>Applies this tick's world events to the coverage counts and records, per player, the
    /// sectors that became shown or hidden, for the ClientViews to act on.</summary>
    public void Update()
    {
        // Shown and Hidden keep only this tick's changes, so ClientViews must read them before the
        // next Update.
        ClearChanges();
        bool backfill = false;

        foreach (var e in _world.TickEvents)
        {
            if (e.Kind is WorldEventKind.BuildingPlaced or WorldEventKind.BuildingChanged
                or WorldEventKind.BuildingRemoved or WorldEventKind.BuildingCaptured)
            {
                // Any of these can change whether the building sees or who owns it.
                Refresh(e.Entity);
                continue;
            }
            if (e.Kind is WorldEventKind.TerritoryChanged)
            {
                RecountLand(Sectors.Of(e.Tile));
                continue;
            }
            switch (e.Kind)
            {
                case WorldEventKind.SettlerAssigned:
                    // A garrison change arrives as the soldier's new Home.
                    if (e.Home >= 0) Refresh(e.Home);
                    RemoveScout(e.Entity);
                    // Removing first and re-adding only if the new kind still looks out keeps one
                    // settler from counting twice.
                    if (Boats.LooksOut(e.SettlerKind)) AddScout(e.Entity, _world.GetSettler(e.Entity).Player, e.Tile);
                    break;
                case WorldEventKind.SettlerSpawned when Boats.LooksOut(e.SettlerKind):
                    AddScout(e.Entity, e.Player, e.Tile);
                    break;
                case WorldEventKind.SectorCrossed when _scouts.TryGetValue(e.Entity, out var scout):
                    // Covering the new block before uncovering the old keeps overlapping sectors
                    // from crossing zero, so only the edges get touched.
                    CoverSectors(scout.Player, Sectors.Of(e.Tile), ScoutRadius, 1);
                    CoverSectors(scout.Player, scout.Sector, ScoutRadius, -1);
                    _scouts[e.Entity] = (scout.Player, Sectors.Of(e.Tile));
                    break;
                case WorldEventKind.SettlerDied:
                    RemoveScout(e.Entity);
                    break;
                case WorldEventKind.DiplomacyChanged:
                    // Diplomacy changes who counts as allied, so every sector of every player is
                    // rechecked.
                    backfill = true;
                    break;
            }
        }

        for (int player = 0; player < _seen.Length; player++)
        {
            if (backfill)
            {
                for (int index = 0; index < SectorsX * SectorsY; index++)
                    Recheck(player, index);
                continue;
            }

            // A player's view can change only where it or an ally had a count cross zero. Its own
            // counts are included only through Allied reporting it allied with itself.
            for (int other = 0; other < _touched.Length; other++)
                if (_touched[other].Count > 0 && _world.Allied(player, other))
                    foreach (int index in _touched[other])
                        Recheck(player, index);
        }
        // Cleared after the loop, because every player's pass reads every other player's list.
        foreach (var list in _touched) list.Clear();
        foreach (var set in _touchedSet) set.Clear();
    }

    void Recheck(int player, int index)
    {
        bool seen = SeenBy(player, index);
        if (seen == _seen[player][index]) return;
        _seen[player][index] = seen;
        (seen ? _shown : _hidden)[player].Add((index % SectorsX, index / SectorsX));
    }

    /// <summary>A sector is seen by a player when at least one vision source covers it AND that source's
    /// player is that player or an ally.</summary>
    bool SeenBy(int player, int index)
    {
        for (int other = 0; other < _coverage.Length; other++)
            if (_coverage[other][index] > 0 && _world.Allied(player, other)) return true;
        return false;
    }

    void AddScout(int id, int player, HexCoord tile)
    {
        _scouts[id] = (player, Sectors.Of(tile));
        CoverSectors(player, Sectors.Of(tile), ScoutRadius, 1);
    }

    void RemoveScout(int id)
    {
        // A no-op for settlers that aren't lookouts.
        if (_scouts.Remove(id, out var scout)) CoverSectors(scout.Player, scout.Sector, ScoutRadius, -1);
    }

    /// <summary>Recounts, from scratch, how many of this sector's tiles each player owns, and applies what
    /// changed: a player starting to own land here covers the block around it, one losing its last tile
    /// here uncovers it.</summary>
    void RecountLand((int X, int Y) sector)
    {
        // One slot per tile of a 16x16 sector; n may be smaller at the map edge. A tile value s >
        // 0 means player s-1 owns it, and 0 means nobody does.
        Span<short> tiles = stackalloc short[Sectors.Size * Sectors.Size];
        int n = _world.Territory!.CopySector(sector, tiles);
        Array.Clear(_ownedCounts);
        foreach (short s in tiles[..n]) if (s > 0) _ownedCounts[s - 1]++;
        int index = sector.Y * SectorsX + sector.X;
        for (int player = 0; player < _ownedCounts.Length; player++)
        {
            int old = _owned[player][index];
            _owned[player][index] = _ownedCounts[player];
            // Only a change between owning no tiles and owning some changes coverage: 1 tile or
            // 200 cover the same block once.
            if (old == 0 && _ownedCounts[player] > 0) CoverSectors(player, sector, TerritoryRadius, 1);
            else if (old > 0 && _ownedCounts[player] == 0) CoverSectors(player, sector, TerritoryRadius, -1);
        }
    }

    void Refresh(int id)
    {
        var building = _world.Buildings[id];
        bool had = _sources.TryGetValue(id, out var source);
        // When sight is lost or the owner changes, the stored player and tile are uncovered, so
        // the decrement matches the earlier increment.
        if (had && (!building.Sees || source.Player != building.Player))
        {
            Cover(source.Player, source.Tile, -1);
            _sources.Remove(id);
            had = false;
        }
        if (!had && building.Sees)
        {
            _sources[id] = (building.Player, building.Tile);
            Cover(building.Player, building.Tile, 1);
        }
    }

    void Cover(int player, HexCoord tile, int delta) =>
        CoverSectors(player, Sectors.Of(tile), Radius, delta);

    void CoverSectors(int player, (int X, int Y) center, int radius, int delta)
    {
        var (x0, y0) = center;
        int[] coverage = _coverage[player];
        // Clamped to the map: a radius-4 source covers up to 9x9 = 81 sectors, fewer near an edge.
        for (int y = Math.Max(0, y0 - radius); y <= Math.Min(SectorsY - 1, y0 + radius); y++)
            for (int x = Math.Max(0, x0 - radius); x <= Math.Min(SectorsX - 1, x0 + radius); x++)
            {
                int index = y * SectorsX + x;
                int old = coverage[index];
                coverage[index] += delta;
                // Only a count crossing zero can change what is seen.
                if (old == 0 != (coverage[index] == 0) && _touchedSet[player].Add(index)) _touched[player].Add(index);
            }
    }

    void ClearChanges()
    {
        foreach (var list in _shown) list.Clear();
        foreach (var list in _hidden) list.Clear();
        foreach (var list in _touched) list.Clear();
        foreach (var set in _touchedSet) set.Clear();
    }
}
