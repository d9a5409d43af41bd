using System;
using System.Collections.Generic;
using System.Linq;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>What the player's side can see, kept current as the client reads:
/// how many things look at each tile, the visibility texels, and which tiles have
/// ever been seen.</summary>
/// <remarks>
/// <para>Buildings see a circle by their size, manned military buildings and the
/// castle only while a soldier serves there; scouts and other lookouts see a circle
/// around where they stand or walk; the edge of the side's own land sees a circle too.</para>
/// <para>A spectator sees all land.</para>
/// </remarks>
public sealed class ClientSight
{
    public const int SmallRadius = 24; // small buildings
    public const int MediumRadius = 28; // medium buildings
    public const int LargeRadius = 32; // large buildings
    public const int MilitaryRadius = 36; // military buildings
    public const int LandRadius = 16; // a land sector's size, and the sight from the land's edge

    /// <summary>How far a lookout that is neither scout nor soldier sees; a scout
    /// sees less while walking, and more once he stops.</summary>
    public const int ScoutRadius = 24;
    public const int ScoutWalkingRadius = 12;
    public const int ScoutLookingRadius = 26;

    /// <summary>How far a soldier on the lookout sees.</summary>
    public const int SoldierRadius = 12;

    /// <summary>How far a lookout of <paramref name="kind"/> sees, while
    /// <paramref name="walking"/> or standing.</summary>
    public static int LookoutRadius(SettlerKind kind, bool walking) =>
        kind switch
        {
            SettlerKind.Scout when !walking => ScoutLookingRadius,
            SettlerKind.Scout => ScoutWalkingRadius,
            _ when MilitaryRules.IsSoldier(kind) => SoldierRadius,
            _ => ScoutRadius
        };

    /// <summary>How far a building of <paramref name="type"/> sees: the castle
    /// farthest, military buildings next, the rest by their size; a flag sees nothing.</summary>
    public static int Radius(BuildingType type)
    {
        // The castle sees farther than any military building.
        if (type == BuildingType.Castle) return 48;
        if (MilitaryRules.IsMilitary(type)) return MilitaryRadius;
        return BuildingRules.Size(type) switch
        {
            BuildingSize.Small => SmallRadius,
            BuildingSize.Medium => MediumRadius,
            BuildingSize.Large => LargeRadius,
            _ => type == BuildingType.Pile ? 0 : SmallRadius
        };
    }

    /// <summary>Whether the offset lies within <paramref name="radius"/>, measured
    /// in the hex grid's skewed proportions.</summary>
    public static bool InCircle(int dx, int dy, int radius)
    {
        // Skews the hex offset into roughly even screen proportions: each row shifts half a
        // column, and rows sit at 8 tenths of a column's width. Example: radius 1 accepts (1,0)
        // since 100 <= 100, but not (1,-1), which gives 225 + 64.
        var x = 10 * dx - 5 * dy;
        var y = 8 * dy;
        // Every side is scaled by 10, so the radius is too, keeping the test in integers.
        return x * x + y * y <= 100 * radius * radius;
    }

    public static HexCoord[] Circle(int radius)
    {
        // Shared across instances and built lazily, so the cache is locked.
        lock (Circles)
        {
            if (Circles.TryGetValue(radius, out var cells)) return cells;
            var listed = new List<HexCoord>();
            // The skew lets a row reach about 1.25 radii sideways, so the loop pad goes past the
            // radius.
            var pad = radius * 5 / 4 + 1; // wide enough for every offset the test accepts
            for (var dy = -pad; dy <= pad; dy++)
            for (var dx = -pad; dx <= pad; dx++)
                if (InCircle(dx, dy, radius)) listed.Add(new HexCoord(dx, dy));
            return Circles[radius] = listed.ToArray();
        }
    }

    static readonly Dictionary<int, HexCoord[]> Circles = new();

    readonly ClientWorld _world;
    readonly HexMap _map;
    readonly int[] _count;
    readonly byte[] _seen;
    readonly bool[] _explored;
    readonly bool[] _land;
    readonly bool[] _edge;
    readonly Dictionary<int, (HexCoord Tile, int Radius)> _buildings = new();
    readonly Dictionary<int, (HexCoord Tile, int Radius)> _scouts = new();
    readonly HashSet<(int X, int Y)> _landChanged = new();
    readonly HashSet<int> _manned = new();
    /// <summary>
    /// Starting at -1 forces the first Update to recount everything.
    /// </summary>
    int _buildingsVersion = -1;
    int _diplomacyVersion = -1;
    long _mannedMark = -1;

    internal ClientSight(ClientWorld world)
    {
        _world = world;
        _map = world.Map;
        _count = new int[_map.TileCount];
        _seen = new byte[_map.TileCount];
        _land = new bool[_map.TileCount];
        _edge = new bool[_map.TileCount];
        _explored = new bool[_map.TileCount];
        if (world.IsSpectator)
        {
            // Counts stay at zero for a spectator; Update returns early, so these texels never
            // change.
            Array.Fill(_seen, (byte)255);
            Array.Fill(_explored, true); // a spectator sees it all and has been everywhere
        }
    }

    /// <summary>Advances every time the visibility texels change.</summary>
    public int Version { get; private set; }

    public ReadOnlySpan<byte> Texels => _seen;
    public bool IsSeen(HexCoord tile) => _map.Contains(tile) && _seen[_map.IndexOf(tile)] != 0;
    public bool SeenAt(int index) => _seen[index] != 0;

    /// <summary>Whether the tile has ever been looked at, from anything.</summary>
    public bool IsExplored(HexCoord tile) => _map.Contains(tile) && _explored[_map.IndexOf(tile)];
    public bool ExploredAt(int index) => _explored[index];

    /// <summary>Marks a land sector for recounting at the next <see cref="Update"/>.</summary>
    internal void LandChanged((int X, int Y) sector) => _landChanged.Add(sector);

    /// <summary>Brings the sight up to date: buildings, changed land sectors, and
    /// the given lookouts at the world's current tick.</summary>
    internal void Update(IEnumerable<int> scouts)
    {
        if (_world.IsSpectator) return; // all seen, all explored, from construction

        var diplomacy = _world.DiplomacyVersion;
        if (diplomacy != _diplomacyVersion)
        {
            _diplomacyVersion = diplomacy;
            // Every count is cleared, so each building's circle, lookout and edge must be stamped
            // again from zero.
            _buildingsVersion = -1; // a new side: every circle is recounted
            _buildings.Clear();
            _scouts.Clear();
            Array.Clear(_count);
            Array.Clear(_seen);
            ++Version;
            Array.Clear(_land);
            Array.Clear(_edge);
            _landChanged.Clear();
            // Queues every sector of the map so land and edge are rebuilt for the new side.
            for (var sy = 0; sy * LandRadius < _map.Height; sy++)
            for (var sx = 0; sx * LandRadius < _map.Columns; sx++)
                _landChanged.Add((sx, sy));
        }

        // The buildings' circles change only when the buildings or their manning do.
        var mark = FindManned();
        if (_world.BuildingsVersion != _buildingsVersion || mark != _mannedMark)
        {
            _mannedMark = mark;
            _buildingsVersion = _world.BuildingsVersion;
            // Iterates a copy because entries are removed inside the loop.
            foreach (var (id, (tile, radius)) in _buildings.ToList())
            {
                // A building that moved, vanished or stopped seeing takes back exactly the circle
                // it stamped, stored here, not one worked out again.
                if (!_world.Buildings.TryGetValue(id, out var building) ||
                    building.Tile != tile || !Sees(building))
                {
                    Stamp(tile, radius, -1);
                    _buildings.Remove(id);
                }
            }

            foreach (var building in _world.Buildings.Values)
            {
                // Buildings already stamped keep their circle; only new or newly seeing ones are
                // added.
                if (_buildings.ContainsKey(building.Id) || !Sees(building)) continue;
                var radius = Radius(building.Type);
                _buildings[building.Id] = (building.Tile, radius);
                Stamp(building.Tile, radius, 1);
            }
        }

        foreach (var sector in _landChanged) UpdateLand(sector);
        _landChanged.Clear();

        // Lookouts that are gone, no longer look out, or changed sides drop their circles.
        foreach (var (id, (tile, radius)) in _scouts.ToList())
        {
            if (!_world.Settlers.TryGetValue(id, out var settler) || !Boats.LooksOut(settler.Kind) ||
                !_world.OnSide(settler.Player))
            {
                Stamp(tile, radius, -1);
                _scouts.Remove(id);
            }
        }

        foreach (var id in scouts)
        {
            // Every id passed in must be a known settler; the indexer throws otherwise.
            var settler = _world.Settlers[id];
            if (!_world.OnSide(settler.Player)) continue;
            var tile = settler.TileAt(_map, _world.Tick);
            var radius = LookoutRadius(settler.Kind, settler.StateAt(_world.Tick) == SettlerState.Walking);
            if (_scouts.TryGetValue(id, out var previous))
            {
                // The same circle as before needs no restamping.
                if (previous.Tile == tile && previous.Radius == radius) continue;
                // The new circle goes on before the old one comes off, so tiles in both never drop
                // to zero and do not flicker unseen.
                Stamp(tile, radius, 1);
                Stamp(previous.Tile, previous.Radius, -1);
            }
            else
            {
                Stamp(tile, radius, 1);
            }

            _scouts[id] = (tile, radius);
        }
    }

    /// <summary>Whether the building gives sight right now: not merely remembered,
    /// on the player's side, with a circle at all, and, where it must be manned,
    /// manned.</summary>
    bool Sees(ClientBuilding building) => !building.Remembered &&
                                          _world.OnSide(building.Player) &&
                                          Radius(building.Type) > 0 &&
                                          (!NeedsManning(building.Type) || _manned.Contains(building.Id));

    static bool NeedsManning(BuildingType type) =>
        type == BuildingType.Castle || MilitaryRules.IsMilitary(type);

    /// <summary>Collects the manned buildings and returns a fold of their ids that
    /// does not depend on the order they were found in.</summary>
    long FindManned()
    {
        _manned.Clear();
        long fold = 0;
        foreach (var man in _world.Settlers.Values)
        {
            // Only a finished home counts; the castle is manned by a soldier
            // standing at it, a military building by any soldier it houses.
            if (man.Home < 0 ||
                !_world.Buildings.TryGetValue(man.Home, out var building) || building.IsSite) continue;
            // The castle counts as manned only when a plain soldier has arrived on its tile; a
            // military building is manned by any soldier whose home it is.
            var serving = building.Type == BuildingType.Castle
                ? man.Kind == SettlerKind.Swordsman &&
                  man.PositionAt(_map, _world.Tick) is { Arrived: true } at &&
                  at.Tile == building.Tile
                : MilitaryRules.IsSoldier(man.Kind) && MilitaryRules.IsMilitary(building.Type);
            if (serving && _manned.Add(building.Id))
                fold += (building.Id + 1L) * 2654435761L;
        }

        return fold;
    }

    /// <summary>Recounts which tiles of one sector are the side's land, then which
    /// tiles of the sector and its one-tile rim are the land's edge.</summary>
    void UpdateLand((int X, int Y) sector)
    {
        var firstX = sector.X * LandRadius;
        var firstRow = sector.Y * LandRadius;
        var stopX = Math.Min(_map.Columns, firstX + LandRadius);
        var stopRow = Math.Min(_map.Height, firstRow + LandRadius);

        for (var row = firstRow; row < stopRow; row++)
        for (var x = firstX; x < stopX; x++)
        {
            if (!_map.Contains(new HexCoord(x, row))) continue;
            var index = _map.IndexOf(new HexCoord(x, row));
            var owned = _world.OwnerOf(new HexCoord(x, row));
            // Unowned tiles report a negative owner and are never land.
            var land = owned >= 0 && _world.OnSide(owned);
            // Only changed tiles touch the counts, so recounting a sector twice is harmless.
            if (land == _land[index]) continue;
            _land[index] = land;
            Add(index, land ? 1 : -1);
        }

        // Goes one tile past the sector on each side, since a land change can turn a neighbour's
        // edge state.
        for (var row = Math.Max(0, firstRow - 1); row < Math.Min(_map.Height, stopRow + 1); row++)
        for (var x = Math.Max(0, firstX - 1); x < Math.Min(_map.Columns, stopX + 1); x++)
        {
            if (!_map.Contains(new HexCoord(x, row))) continue;
            var index = _map.IndexOf(new HexCoord(x, row));

            // A changed tile can change whether its neighbours just outside the sector are edge.
            var edge = _land[index] && IsEdge(new HexCoord(x, row));
            if (edge == _edge[index]) continue;
            _edge[index] = edge;
            Stamp(new HexCoord(x, row), LandRadius, edge ? 1 : -1);
        }
    }

    bool IsEdge(HexCoord tile)
    {
        foreach (var direction in HexDirections.All)
        {
            var neighbor = tile + HexDirections.Offset(direction);
            // Tiles off the map count as not land, so land at the map border is edge.
            if (!_map.Contains(neighbor) || !_land[_map.IndexOf(neighbor)]) return true;
        }

        return false;
    }

    void Stamp(HexCoord center, int radius, int delta)
    {
        foreach (var cell in Circle(radius))
        {
            var touched = center + cell;
            if (_map.Contains(touched)) Add(_map.IndexOf(touched), delta);
        }
    }

    void Add(int index, int delta)
    {
        var before = _count[index];
        _count[index] = before + delta;
        // Only a crossing between zero and nonzero changes the texel and Version; explored is
        // never cleared.
        if ((before == 0) == (_count[index] == 0)) return;
        _seen[index] = _count[index] > 0 ? (byte)255 : (byte)0;
        _explored[index] |= _count[index] > 0;
        ++Version;
    }
}
