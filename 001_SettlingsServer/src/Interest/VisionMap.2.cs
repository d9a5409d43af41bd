using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;

namespace Settlings.Server.Interest;

/// <summary>
/// Which sectors each player can see, and how that set moved this tick. A player covers the sectors around its sighted buildings, its
/// lookouts and its own territory, and sees every sector that it or an ally covers.
/// </summary>
public sealed class VisionMap
{
    /// <summary>
    /// Sight radius in sectors, not tiles; a sighted building covers a square of up to 9 by 9
    /// sectors around its own.
    /// </summary>
    public const int Radius = 4;
    public const int TerritoryRadius = 2;
    public const int ScoutRadius = 2;

    private readonly World _world;
    /// <summary>Per player, per sector: how many current sources see it.</summary>
    private readonly int[][] _coverage;
    /// <summary>Per player, per sector: whether the player or an ally covers it, rechecked only where coverage changed, or everywhere
    /// when diplomacy changed.</summary>
    private readonly bool[][] _seen;
    /// <summary>
    /// Per player, per sector: how many hexes of the sector the player owns. Only the change
    /// between zero and nonzero affects coverage.
    /// </summary>
    private readonly int[][] _owned;
    private readonly int[] _ownedCounts;
    private readonly List<(int, int)>[] _shown;
    private readonly List<(int, int)>[] _hidden;
    private readonly List<int>[] _touched;
    private readonly HashSet<int>[] _touchedSet;
    /// <summary>
    /// The player and sector each lookout settler was counted under, so a move or removal takes
    /// back exactly what was added.
    /// </summary>
    private readonly Dictionary<int, (int Player, (int, int) Sector)> _scouts = [];
    /// <summary>The player and tile each sighted building was counted under, so a change subtracts what it added.</summary>
    private readonly Dictionary<int, (int Player, HexCoord Tile)> _sources = [];

    public VisionMap(World world)
    {
        _world = world;
        // Rounds up, so a partial last row or column of tiles still gets a sector.
        SectorsX = (world.Map.Columns + 16 - 1) / 16;
        SectorsY = (world.Map.Height + 16 - 1) / 16;
        _coverage = new int[world.PlayerCount][];
        _seen = new bool[world.PlayerCount][];
        _owned = new int[world.PlayerCount][];
        _ownedCounts = new int[world.PlayerCount];
        _shown = new List<(int, int)>[world.PlayerCount];
        _hidden = new List<(int, int)>[world.PlayerCount];
        _touched = new List<int>[world.PlayerCount];
        _touchedSet = new HashSet<int>[world.PlayerCount];
        for (var player = 0; player < world.PlayerCount; player++)
        {
            _coverage[player] = new int[SectorsX * SectorsY];
            _seen[player] = new bool[SectorsX * SectorsY];
            _owned[player] = new int[SectorsX * SectorsY];
            _shown[player] = [];
            _hidden[player] = [];
            _touched[player] = [];
            _touchedSet[player] = [];
        }
        // Coverage of what already stands in the world.
        foreach (var building in world.Buildings) Refresh(building.Id);
        for (var id = 0; id < world.SettlerCount; id++)
        {
            var settler = world.GetSettler(id);
            if (!settler.Dead && Boats.LooksOut(settler.Kind)) AddScout(id, settler.Player, settler.Tile);
        }
        if (world.Territory is not null)
            for (var y = 0; y < SectorsY; y++)
                for (var x = 0; x < SectorsX; x++) RecountLand((x, y));
        for (var player = 0; player < world.PlayerCount; player++)
            for (var index = 0; index < SectorsX * SectorsY; index++) _seen[player][index] = SeenBy(player, index);
        // Building the initial coverage also filled the touched lists; clearing them keeps the
        // first Update from reporting it as change.
        ClearChanges();
    }

    public int SectorsX { get; }

    public int SectorsY { get; }

    public bool IsVisible(int player, (int X, int Y) sector) =>
        (uint)sector.X < (uint)SectorsX && (uint)sector.Y < (uint)SectorsY && _seen[player][sector.Y * SectorsX + sector.X];

    public bool IsVisible(int player, HexCoord tile) => IsVisible(player, Sectors.Of(tile));

    public IReadOnlyList<(int, int)> Shown(int player) => _shown[player];

    public IReadOnlyList<(int, int)> Hidden(int player) => _hidden[player];

    public IEnumerable<(int X, int Y)> VisibleSectors(int player)
    {
        for (var y = 0; y < SectorsY; y++)
            for (var x = 0; x < SectorsX; x++)
                if (_seen[player][y * SectorsX + x]) yield return (x, y);
    }

    /// <summary>
    /// Folds this tick's changes into coverage and rechecks only what they touched, or every sector when diplomacy changed.
    /// </summary>
    public void Update()
    {
        // Shown and Hidden describe only this tick, so the last tick's lists are emptied before
        // any event is folded in.
        ClearChanges();
        var allianceChanged = false;
        foreach (var e in _world.TickEvents)
        {
            if (e.Kind is WorldEventKind.BuildingPlaced or WorldEventKind.BuildingBuilt or WorldEventKind.BuildingLost
                or WorldEventKind.BuildingRemoved)
                Refresh(e.Entity);
            else if (e.Kind == WorldEventKind.TerritoryChanged)
                RecountLand(Sectors.Of(e.Tile));
            else if (e.Kind == WorldEventKind.SettlerPromoted)
            {
                // Removing and then re-adding handles a promotion into, out of or between lookout
                // kinds; RemoveScout does nothing for a settler that was not one.
                RemoveScout(e.Entity);
                // Its new kind may or may not look out.
                if (Boats.LooksOut(e.SettlerKind)) AddScout(e.Entity, _world.GetSettler(e.Entity).Player, e.Tile);
            }
            else if (e.Kind == WorldEventKind.SettlerSpawned && Boats.LooksOut(e.SettlerKind))
                AddScout(e.Entity, e.Player, e.Tile);
            else if (e.Kind == WorldEventKind.SettlerMoved && _scouts.TryGetValue(e.Entity, out var scout))
            {
                // Adding before subtracting keeps the overlapping sectors above zero, so they are
                // not marked touched for a move within range.
                CoverSectors(scout.Player, Sectors.Of(e.Tile), ScoutRadius, +1);
                CoverSectors(scout.Player, scout.Sector, ScoutRadius, -1);
                _scouts[e.Entity] = (scout.Player, Sectors.Of(e.Tile));
            }
            else if (e.Kind == WorldEventKind.SettlerConsumed)
                RemoveScout(e.Entity);
            else if (e.Kind == WorldEventKind.DiplomacyChanged)
                allianceChanged = true;
        }
        for (var player = 0; player < _seen.Length; player++)
        {
            // Alliances changing can alter what every sector shows without any coverage change, so
            // every sector is rechecked.
            if (allianceChanged)
            {
                for (var index = 0; index < SectorsX * SectorsY; index++) Recheck(player, index);
                continue;
            }
            // Otherwise only sectors whose coverage changed for this player or an ally can change what it sees.
            for (var other = 0; other < _touched.Length; other++)
            {
                // Allied(player, player) must hold for a player's own coverage to count here and
                // in SeenBy.
                if (_touched[other].Count == 0 || !_world.Allied(player, other)) continue;
                foreach (var index in _touched[other]) Recheck(player, index);
            }
        }
        foreach (var list in _touched) list.Clear();
        foreach (var set in _touchedSet) set.Clear();
    }

    private void Recheck(int player, int index)
    {
        var seen = SeenBy(player, index);
        if (seen == _seen[player][index]) return;
        _seen[player][index] = seen;
        // The flat index maps back as x = index % SectorsX and y = index / SectorsX; with 5
        // sectors across, index 12 is (2, 2).
        var sector = (index % SectorsX, index / SectorsX);
        (seen ? _shown : _hidden)[player].Add(sector);
    }

    private bool SeenBy(int player, int index)
    {
        for (var source = 0; source < _coverage.Length; source++)
            if (_coverage[source][index] > 0 && _world.Allied(player, source)) return true;
        return false;
    }

    private void AddScout(int id, int player, HexCoord tile)
    {
        _scouts[id] = (player, Sectors.Of(tile));
        CoverSectors(player, Sectors.Of(tile), ScoutRadius, +1);
    }

    private void RemoveScout(int id)
    {
        if (_scouts.Remove(id, out var scout)) CoverSectors(scout.Player, scout.Sector, ScoutRadius, -1);
    }

    /// <summary>
    /// Counts this sector's hexes by owner and re-covers wherever a player's count crossed between zero and nonzero, since that is what
    /// a player sees through them. A hex changing hands between players who both keep ground in the sector changes no coverage.
    /// </summary>
    private void RecountLand((int X, int Y) sector)
    {
        // A 16 by 16 sector holds at most 256 hexes.
        Span<short> codes = stackalloc short[256];
        var count = _world.Territory!.CopySector(sector, codes);
        Array.Clear(_ownedCounts);
        foreach (var code in codes[..count])
            if (code > 0) _ownedCounts[code - 1]++;
        var index = sector.Y * SectorsX + sector.X;
        for (var player = 0; player < _ownedCounts.Length; player++)
        {
            var was = _owned[player][index];
            _owned[player][index] = _ownedCounts[player];
            if (was == 0 && _ownedCounts[player] > 0) CoverSectors(player, sector, TerritoryRadius, +1);
            else if (was > 0 && _ownedCounts[player] == 0) CoverSectors(player, sector, TerritoryRadius, -1);
        }
    }

    private void Refresh(int id)
    {
        var building = _world.Buildings[id];
        var recorded = _sources.TryGetValue(id, out var previous);
        // A building that stopped seeing or changed owner gives up the coverage it was counted under.
        if (recorded && (!building.Sees || previous.Player != building.Player))
        {
            Cover(previous.Player, previous.Tile, -1);
            _sources.Remove(id);
            recorded = false;
        }
        if (!recorded && building.Sees)
        {
            _sources[id] = (building.Player, building.Tile);
            Cover(building.Player, building.Tile, +1);
        }
    }

    private void Cover(int player, HexCoord tile, int delta) => CoverSectors(player, Sectors.Of(tile), Radius, delta);

    private void CoverSectors(int player, (int X, int Y) center, int radius, int delta)
    {
        var (sx, sy) = center;
        var coverage = _coverage[player];
        for (var y = Math.Max(0, sy - radius); y <= Math.Min(SectorsY - 1, sy + radius); y++)
            for (var x = Math.Max(0, sx - radius); x <= Math.Min(SectorsX - 1, sx + radius); x++)
            {
                var index = y * SectorsX + x;
                var was = coverage[index];
                coverage[index] += delta;
                // An index is touched once between rechecks, however many sources covering it move through it.
                if ((was == 0) != (coverage[index] == 0) && _touchedSet[player].Add(index)) _touched[player].Add(index);
            }
    }

    private void ClearChanges()
    {
        foreach (var list in _shown) list.Clear();
        foreach (var list in _hidden) list.Clear();
        foreach (var list in _touched) list.Clear();
        foreach (var set in _touchedSet) set.Clear();
    }
}
