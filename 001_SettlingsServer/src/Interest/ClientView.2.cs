using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;

namespace Settlings.Server.Interest;

/// <summary>
/// The server-side copy of one client's picture: which settlers and buildings the client knows, and what is therefore delta-able against
/// it. A spectator's view (<see cref="Player"/> <see cref="Spectator"/>) sees everything.
/// </summary>
public sealed partial class ClientView
{
    /// <summary>
    /// Player value that marks a spectator; the constructor accepts it alongside 0 to PlayerCount -
    /// 1, and every spectator check compares against it.
    /// </summary>
    public const int Spectator = -1;

    private readonly World _world;
    private readonly VisionMap _vision;
    private readonly HashSet<(int, int)> _shownThisTick = [];
    private readonly HashSet<HexCoord> _rocksShown = [];
    /// <summary>
    /// Indexed by settler id; a true entry means the client holds the settler in its table, so
    /// events about him may be sent as deltas.
    /// </summary>
    private bool[] _knownSettlers = [];
    private bool[] _knownBuildings = [];
    /// <summary>Buildings that were known when their sector went out of sight.</summary>
    private bool[] _rememberedBuildings = [];
    /// <summary>
    /// The tick each settler was last snapshotted, so events in that tick are skipped as already
    /// carried; -1 until first snapshot.
    /// </summary>
    private int[] _settlerSnapshotTick = [];
    private int[] _buildingSnapshotTick = [];
    /// <summary>The tick the agreements were last written, so a spectator gets them once per tick however many events ask; a player
    /// gets them for the events that concern it.</summary>
    private int _agreementsWrittenTick = -1;

    public ClientView(World world, VisionMap vision, int player)
    {
        // The unsigned cast makes a negative player other than Spectator fail the same range test
        // as one too large.
        if (player != Spectator && (uint)player >= (uint)world.PlayerCount) throw new ArgumentOutOfRangeException(nameof(player));
        _world = world;
        _vision = vision;
        Player = player;
    }

    public int Player { get; }

    public bool IsSpectator => Player == Spectator;

    public bool KnowsSettler(int id) => id < _knownSettlers.Length && _knownSettlers[id];

    public bool KnowsBuilding(int id) => id < _knownBuildings.Length && _knownBuildings[id];

    public bool RemembersBuilding(int id) => id < _rememberedBuildings.Length && _rememberedBuildings[id];

    public bool CanSeeBuilding(Building building) =>
        !building.Removed && (IsSpectator || building.Player == Player || _vision.IsVisible(Player, building.Tile));

    private bool CanSee((int, int) sector) => IsSpectator || _vision.IsVisible(Player, sector);

    /// <summary>
    /// A spectator walks every sector row by row; a player gets only the sectors its vision map
    /// marks as seen.
    /// </summary>
    private IEnumerable<(int, int)> VisibleSectors() =>
        IsSpectator
            ? Enumerable.Range(0, _vision.SectorsY).SelectMany(
                y => Enumerable.Range(0, _vision.SectorsX).Select(x => (x, y)))
            : _vision.VisibleSectors(Player);

    /// <summary>
    /// A spectator never gains or loses sight, so it has no sector changes to apply.
    /// </summary>
    private IReadOnlyList<(int, int)> Shown => IsSpectator ? [] : _vision.Shown(Player);

    private IReadOnlyList<(int, int)> Hidden => IsSpectator ? [] : _vision.Hidden(Player);

    public void WriteJoinFrame(ProtocolWriter w)
    {
        // Grow runs first because the tables may be shorter than the world's current settler and
        // building counts, and the clears and lookups below index them by id.
        Grow();
        // A join rebuilds the client's picture from nothing, so anything known from an earlier
        // connection must not suppress a snapshot.
        Array.Clear(_knownSettlers);
        Array.Clear(_knownBuildings);
        Array.Clear(_rememberedBuildings);

        TickFrameWriter.Begin(w, _world.Tick);
        _shownThisTick.Clear();
        // Each visible sector is recorded in _shownThisTick, so its ground and territory are not
        // written twice by events later in the tick.
        foreach (var sector in VisibleSectors()) ShowSector(w, sector);
        SnapshotNewlyVisible(w);
        FrameEncoder.WriteGround(w, _world.Map);
        // Markers are refreshed each tick, so the join carries them too.
        for (var player = 0; player < _world.PlayerCount; player++)
        {
            // A spectator gets every player's markers, orders and stats; a player gets only its
            // own.
            if (!IsSpectator && player != Player) continue;
            foreach (var (tile, resource, workTicks) in _world.Markers(player)) TickFrameWriter.Marker(w, tile, resource, workTicks);
            // So are the orders: every standing order, not only those issued this tick, since nothing else brings one back later.
            foreach (var kind in ProductionRules.OrderedWorkshops)
                FrameEncoder.WriteOrders(w, _world, player, kind);
            // And the strength abroad, the scout's readiness and the mana.
            TickFrameWriter.Strength(w, player, _world.StrengthAbroad(player));
            TickFrameWriter.ScoutReady(w, player, _world.ScoutReadyTick(player));
            FrameEncoder.WriteMana(w, _world, player);
        }
        // Status and diplomacy travel with the join, as do the agreements themselves.
        if (_world.Match.Mode != MatchMode.FreeForAll)
            for (var player = 0; player < _world.PlayerCount; player++) FrameEncoder.WritePlayerStatus(w, _world, player);
        // Diplomacy and agreements need at least two players.
        if (_world.PlayerCount > 1)
        {
            FrameEncoder.WriteDiplomacy(w, _world);
            FrameEncoder.WriteAgreements(w, _world, Player);
        }
        TickFrameWriter.End(w);
    }

    public void WriteFrame(ProtocolWriter w)
    {
        // Entities created this tick carry ids beyond the current tables until they are grown.
        Grow();
        TickFrameWriter.Begin(w, _world.Tick);
        _shownThisTick.Clear();
        // Hidden before shown, because SectorHidden retires its entities from the client's table and SectorShown repopulates it, and a
        // sector can be both in one tick.
        foreach (var sector in Hidden) HideSector(w, sector);
        foreach (var sector in Shown) ShowSector(w, sector);
        // Shown and Hidden are empty when sight did not move, so the full scan over buildings and
        // settlers runs only on ticks where it could find something new.
        if (Shown.Count > 0 || Hidden.Count > 0) SnapshotNewlyVisible(w);

        // Events are routed after the sector changes, so routing sees the known tables and
        // snapshot stamps as they stand after this tick's snapshots.
        foreach (var e in _world.TickEvents) Route(w, in e);
        TickFrameWriter.End(w);
    }

    private void Route(ProtocolWriter w, in WorldEvent e)
    {
        switch (e.Kind)
        {
            // The settler leaves the game: only a client that knew him hears of it.
            case WorldEventKind.SettlerConsumed:
                // The entry is cleared so a later event for the same id cannot be sent as if the
                // client still held him.
                if (_knownSettlers[e.Entity]) { FrameEncoder.WriteEvent(w, _world, in e); _knownSettlers[e.Entity] = false; }
                break;

            // Player-private: only the player it reaches.
            case WorldEventKind.PlayerWon:
            case WorldEventKind.OreDeposited:
            case WorldEventKind.Welcomed:
            case WorldEventKind.Survived:
                if (IsSpectator || e.Player == Player) FrameEncoder.WriteEvent(w, _world, in e);
                break;

            // News about a settler the client already holds and can see; a snapshot written this tick already carries it.
            case WorldEventKind.Carried:
            case WorldEventKind.Ashore:
                // Carried and Ashore never add a settler to the table; a settler not yet known
                // gets nothing from them.
                if (_knownSettlers[e.Entity] && _settlerSnapshotTick[e.Entity] != _world.Tick && CanSeeSettler(e.Entity))
                    FrameEncoder.WriteEvent(w, _world, in e);
                break;

            // A settler's own news follows what the client knows of him and whether it can see him.
            case WorldEventKind.SettlerSpawned:
            case WorldEventKind.SettlerStepped:
            case WorldEventKind.ArrivedAtStop:
            case WorldEventKind.ArrivedAtJob:
            case WorldEventKind.SettlerCleared:
            case WorldEventKind.SettlerPromoted:
            case WorldEventKind.Stranded:
            case WorldEventKind.SettlerMoved:
                RouteSettlerEvent(w, in e);
                break;

            // A building is seen by its owner everywhere, by others where its sector is in sight.
            case WorldEventKind.BuildingPlaced:
            case WorldEventKind.BuildingBuilt:
            case WorldEventKind.BuildingRemoved:
                RouteBuildingEvent(w, in e);
                break;

            // The attacked nation hears of it; others only where it can be seen.
            case WorldEventKind.Attacked:
                if (IsSpectator || e.Player == Player || _vision.IsVisible(Player, e.Tile)) FrameEncoder.WriteEvent(w, _world, in e);
                break;

            // Written to every client.
            case WorldEventKind.MannedShip:
            case WorldEventKind.DiplomacyChanged:
                FrameEncoder.WriteEvent(w, _world, in e);
                break;

            // Written to every client.
            case WorldEventKind.SettlerRecruited:
            case WorldEventKind.Snatched:
            case WorldEventKind.Gramophone:
                FrameEncoder.WriteEvent(w, _world, in e);
                break;

            // To the player it concerns, and once per tick to a spectator.
            case WorldEventKind.AgreementsChanged:
                // && binds tighter than ||, so the once-per-tick stamp limits only the spectator;
                // a player gets the agreements for every event that concerns it.
                if (e.Player == Player || IsSpectator && _agreementsWrittenTick != _world.Tick)
                {
                    FrameEncoder.WriteAgreements(w, _world, Player);
                    _agreementsWrittenTick = _world.Tick;
                }
                break;

            // Diplomatic news, for a spectator and the player concerned only.
            case WorldEventKind.OfferStood:
            case WorldEventKind.CeasefireEnded:
                if (IsSpectator || e.Player == Player) FrameEncoder.WriteEvent(w, _world, in e);
                break;

            case WorldEventKind.TerritoryChanged:
            {
                var sector = Sectors.Of(e.Tile);
                // Suppressed where the sector is hidden or has been shown already this tick, where the frame already carries its whole
                // cover; so the event only ever arrives for a sector the client knows.
                if (CanSee(sector) && !_shownThisTick.Contains(sector))
                    FrameEncoder.WriteSectorTerritory(w, _world, sector);
                break;
            }
            // The building is gone: a client that knew it forgets it.
            case WorldEventKind.BuildingLost:
                if (_knownBuildings[e.Entity]) { TickFrameWriter.ForgetBuilding(w, e.Entity); _knownBuildings[e.Entity] = false; }
                break;
            case WorldEventKind.RockChanged:
                // Written once if any hex of the rock lies in a sector the client sees and that was not shown this tick.
                foreach (var tile in RockRules.Footprint(e.Rock, e.Tile))
                    if (CanSee(Sectors.Of(tile)) && !_shownThisTick.Contains(Sectors.Of(tile)))
                    {
                        FrameEncoder.WriteEvent(w, _world, in e);
                        break;
                    }
                break;
            case WorldEventKind.TreeChanged:
            case WorldEventKind.CropChanged:
            case WorldEventKind.SoilChanged:
            case WorldEventKind.MarkerChanged:
            {
                var sector = Sectors.Of(e.Tile);
                if (CanSee(sector) && !_shownThisTick.Contains(sector)) FrameEncoder.WriteEvent(w, _world, in e);
                break;
            }

            default:
                // Every event kind needs an explicit route; an unrouted kind fails loudly rather
                // than leaking to or being dropped from clients.
                throw new InvalidOperationException($"No routing for world event {e.Kind}.");
        }
    }

    /// <summary>
    /// Skipped for a settler snapshotted this tick, since the snapshot already carries him. A settler known and in sight gets the event;
    /// a newly spawned one in sight joins the client's table through the event, any other newly in sight arrives as a snapshot; a known
    /// one gone out of sight is forgotten.
    /// </summary>
    private void RouteSettlerEvent(ProtocolWriter w, in WorldEvent e)
    {
        var id = e.Entity;
        // The snapshot already reflects this tick's state, so applying the event on top would
        // duplicate it.
        if (_settlerSnapshotTick[id] == _world.Tick) return;
        var known = _knownSettlers[id];
        var visible = CanSeeSettler(id);
        if (visible && known) FrameEncoder.WriteEvent(w, _world, in e);
        else if (visible && e.Kind == WorldEventKind.SettlerSpawned) { FrameEncoder.WriteEvent(w, _world, in e); _knownSettlers[id] = true; }
        else if (visible) { FrameEncoder.WriteSettlerSnapshot(w, _world, id); _knownSettlers[id] = true; _settlerSnapshotTick[id] = _world.Tick; }
        else if (known)
        {
            TickFrameWriter.ForgetSettler(w, id);
            _knownSettlers[id] = false;
        }
    }

    private void RouteBuildingEvent(ProtocolWriter w, in WorldEvent e)
    {
        var id = e.Entity;
        // Same rule as for settlers: a building snapshotted this tick already carries this event's
        // effect.
        if (_buildingSnapshotTick[id] == _world.Tick) return;
        var building = _world.Buildings[id];
        // CanSeeBuilding is false for a removed building, so a known one that was removed is
        // forgotten rather than sent the removal event.
        if (!CanSeeBuilding(building))
        {
            if (_knownBuildings[id]) { TickFrameWriter.ForgetBuilding(w, id); _knownBuildings[id] = false; }
        }
        else if (_knownBuildings[id]) FrameEncoder.WriteEvent(w, _world, in e);
        // A building placed in sight arrives through its placement; any other that was not known arrives as a snapshot.
        else if (e.Kind == WorldEventKind.BuildingPlaced) { FrameEncoder.WriteEvent(w, _world, in e); _knownBuildings[id] = true; }
        else SnapshotBuilding(w, building);
    }

    private void ShowSector(ProtocolWriter w, (int X, int Y) sector)
    {
        _shownThisTick.Add(sector);
        // _rocksShown is per sector: a rock anchored elsewhere is written once for each sector
        // that shows any of its hexes.
        _rocksShown.Clear();
        TickFrameWriter.SectorShown(w, sector.X, sector.Y);
        // Buildings remembered in this sector leave memory; one removed meanwhile is forgotten, the rest are snapshotted again once in
        // sight.
        foreach (var building in _world.Buildings)
            if (_rememberedBuildings[building.Id] && Sectors.Of(building.Tile) == sector)
            {
                _rememberedBuildings[building.Id] = false;
                // A remembered building that was not removed is left alone here;
                // SnapshotNewlyVisible picks it up once it is in sight.
                if (building.Removed) TickFrameWriter.ForgetBuilding(w, building.Id);
            }
        var territory = _world.Territory;
        // The sector's territory, where anyone owns ground in it.
        if (territory is not null && territory.AnyOwned(sector))
            FrameEncoder.WriteSectorTerritory(w, _world, sector);

        // Then the sector's ground, tile by tile: trees, rocks and crops.
        var map = _world.Map;
        // Sectors are 16 by 16 tiles; the right and bottom edges are clamped so the last sector
        // may be partial. With 40 columns, sector X 2 covers columns 32 to 39.
        var right = Math.Min(map.Columns, sector.X * 16 + 16);
        var bottom = Math.Min(map.Height, sector.Y * 16 + 16);
        for (var row = sector.Y * 16; row < bottom; row++)
            for (var column = sector.X * 16; column < right; column++)
            {
                var tile = new HexCoord(column, row);
                // Rows and columns inside the clamped box can still fall off a map that is not
                // rectangular, so each tile is checked.
                if (!map.Contains(tile)) continue;
                var tree = _world.TreeMatureTick(tile);
                // A stamp of 0 means no tree is there; the same holds for crops below.
                if (tree != 0) TickFrameWriter.TreePlanted(w, tile, tree);
                // A rock anchored on this tile is written here; one anchored in another sector is written once, from the first of its
                // hexes met in this one.
                if (_world.RockAt(tile) is { } rock && (rock == tile || Sectors.Of(rock) != sector && _rocksShown.Add(rock)))
                    TickFrameWriter.RockChanged(w, rock, _world.StoneAt(rock), _world.RockOn(rock).Actual, _world.RockOn(rock).Believed);
                var ripe = _world.CropRipeTick(tile);
                if (ripe != 0) TickFrameWriter.CropPlanted(w, tile, ripe);
            }
    }

    private void HideSector(ProtocolWriter w, (int X, int Y) sector)
    {
        TickFrameWriter.SectorHidden(w, sector.X, sector.Y);
        // Buildings seen in it go back to memory, and settlers no longer in sight retire from the client's table.
        foreach (var building in _world.Buildings)
            if (_knownBuildings[building.Id] && Sectors.Of(building.Tile) == sector)
            {
                _knownBuildings[building.Id] = false;
                _rememberedBuildings[building.Id] = true;
            }
        // Settlers are checked by their own sight rather than by sector, so every known settler is
        // tested, even one outside the hidden sector.
        for (var settler = 0; settler < _world.SettlerCount; settler++)
            if (_knownSettlers[settler] && !CanSeeSettler(settler))
            {
                TickFrameWriter.ForgetSettler(w, settler);
                _knownSettlers[settler] = false;
            }
    }

    /// <summary>Snapshots every building and settler that is in sight but not yet known.</summary>
    private void SnapshotNewlyVisible(ProtocolWriter w)
    {
        foreach (var building in _world.Buildings)
            if (!_knownBuildings[building.Id] && CanSeeBuilding(building)) SnapshotBuilding(w, building);
        for (var settler = 0; settler < _world.SettlerCount; settler++)
        {
            if (_knownSettlers[settler] || !CanSeeSettler(settler)) continue;
            FrameEncoder.WriteSettlerSnapshot(w, _world, settler);
            _knownSettlers[settler] = true;
            _settlerSnapshotTick[settler] = _world.Tick;
        }
    }

    private void SnapshotBuilding(ProtocolWriter w, Building building)
    {
        FrameEncoder.WriteBuildingSnapshot(w, building);
        _knownBuildings[building.Id] = true;
        // Seeing the building afresh ends its remembered state.
        _rememberedBuildings[building.Id] = false;
        _buildingSnapshotTick[building.Id] = _world.Tick;
    }

    /// <summary>Sizes the tables to the world's current settlers and buildings.</summary>
    private void Grow()
    {
        Grow(ref _knownSettlers, ref _settlerSnapshotTick, _world.SettlerCount);
        Grow(ref _knownBuildings, ref _buildingSnapshotTick, _world.Buildings.Count);
        // _rememberedBuildings is indexed the same way as _knownBuildings and must be at least as
        // long.
        if (_rememberedBuildings.Length < _knownBuildings.Length)
            Array.Resize(ref _rememberedBuildings, _knownBuildings.Length);
    }

    /// <summary>
    /// Grows a table to at least count, doubling, with the new snapshot stamps at -1: a fresh entry's stamp, at tick 0, must not look
    /// recent.
    /// </summary>
    private static void Grow(ref bool[] known, ref int[] snapshotTick, int count)
    {
        if (known.Length >= count) return;
        // Doubling keeps regrowth rare when ids arrive one at a time; with 10 entries and count 11
        // the size becomes 20.
        var size = Math.Max(count, known.Length * 2);
        var seen = snapshotTick.Length;
        Array.Resize(ref known, size);
        Array.Resize(ref snapshotTick, size);
        // Only the new tail is filled; the stamps already recorded are kept.
        Array.Fill(snapshotTick, -1, seen, size - seen);
    }
}
