using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;

namespace Settlings.Server.Interest;

/// <summary>
/// What one client learns each tick, and nothing more than that. This is where fog of war is *enforced*:
/// an event's `Tile` is checked against this client's vision, not filtered for convenience afterwards.
/// `Player == Spectator` sees everything.
///
/// Per recipient we keep which settlers and buildings that client *knows* about. Known buildings whose
/// sector goes dark are remembered until that sector shows again. Settlers out of sight are forgotten
/// and re-sent as a full snapshot when sight returns.
/// </summary>
public sealed partial class ClientView(World world, VisionMap vision, int player)
{
    /// <summary>
    /// Player is either this value or 0..PlayerCount-1. The constructor rejects anything else, and
    /// the unsigned compare makes every other negative value fail.
    /// </summary>
    public const int Spectator = -1;
    readonly World _world = world;
    readonly VisionMap _vision = vision;

    // Sectors already resent in full this tick.
    readonly HashSet<(int X, int Y)> _shownThisTick = [];
    /// <summary>
    /// Holds the origins of rocks already sent from the sector being shown. It is cleared per
    /// sector, so duplicates are only caught within one sector.
    /// </summary>
    readonly HashSet<HexCoord> _rocksShown = [];

    // Indexed by entity id, and grown by Grow.
    bool[] _knownSettlers = [];
    bool[] _knownBuildings = [];
    bool[] _rememberedBuildings = [];
    // The tick an entity was last snapshotted, so later events of that tick don't repeat it.
    int[] _settlerSnapshotTick = [];
    int[] _buildingSnapshotTick = [];
    /// <summary>
    /// Starts at -1 so agreements that change on tick 0 are still written.
    /// </summary>
    int _agreementsWrittenTick = -1;

    /// <summary>The player this client is. <see cref="Spectator"/> is read-only and omniscient.</summary>
    public int Player { get; } = player == Spectator || (uint)player < world.PlayerCount
        ? player
        : throw new ArgumentOutOfRangeException(nameof(player));

    /// <summary>True for a replay/test client, which is never fogged.</summary>
    public bool IsSpectator => Player == Spectator;

    /// <summary>
    /// An id past the table's end counts as unknown until the next Grow catches the table up with
    /// the world.
    /// </summary>
    public bool KnowsSettler(int id) => id < _knownSettlers.Length && _knownSettlers[id];
    public bool KnowsBuilding(int id) => id < _knownBuildings.Length && _knownBuildings[id];
    /// <summary>Whether a client that can't see this building still remembers where it was. The memory
    /// stays until that sector is shown again.</summary>
    public bool RemembersBuilding(int id) => id < _rememberedBuildings.Length && _rememberedBuildings[id];
    /// <summary>Whether the active vision state currently reveals this building's tile.</summary>
    public bool CanSeeBuilding(Building building) => !building.Removed && (
        IsSpectator || building.Player == Player || _vision.IsVisible(Player, building.Tile));

    bool CanSee((int X, int Y) sector) => IsSpectator || _vision.IsVisible(Player, sector);

    IEnumerable<(int X, int Y)> VisibleSectors() =>
        IsSpectator
            ? Enumerable.Range(0, _vision.SectorsY).SelectMany(y => Enumerable.Range(0, _vision.SectorsX).Select(x => (x, y)))
            : _vision.VisibleSectors(Player);

    /// <summary>
    /// A spectator never has sectors shown or hidden, because its join frame already sent every
    /// sector.
    /// </summary>
    IReadOnlyList<(int X, int Y)> Shown => IsSpectator ? [] : _vision.Shown(Player);
    IReadOnlyList<(int X, int Y)> Hidden => IsSpectator ? [] : _vision.Hidden(Player);

    /// <summary>
    /// A self-contained frame of the currently visible state, sent when a client joins. Later ticks go
    /// through <see cref="WriteFrame"/>.
    /// </summary>
    public void WriteJoinFrame(ProtocolWriter w)
    {
        // Clearing the known tables makes a repeated join resend everything instead of relying on
        // what an earlier frame carried.
        Grow();
        Array.Clear(_knownSettlers);
        Array.Clear(_knownBuildings);
        Array.Clear(_rememberedBuildings);
        TickFrameWriter.Begin(w, _world.Tick);
        _shownThisTick.Clear();
        foreach (var sector in VisibleSectors())
            ShowSector(w, sector);
        // This runs after every ShowSector, so remembered buildings in those sectors have already
        // been released and get snapshotted like any other.
        SnapshotNewlyVisible(w);
        FrameEncoder.WriteGround(w, _world.Map);
        // Markers, orders, strength, scout readiness and mana belong to one player. A player gets
        // only its own; a spectator gets all of them.
        for (int m = 0; m < _world.PlayerCount; m++)
            if (IsSpectator || m == Player)
            {
                foreach (var (tile, resource, amount) in _world.Markers(m))
                    TickFrameWriter.Marker(w, tile, resource, amount);
                foreach (var type in ProductionRules.OrderedWorkshops)
                    FrameEncoder.WriteOrders(w, _world, m, type);
                TickFrameWriter.Strength(w, m, _world.StrengthAbroad(m));
                TickFrameWriter.ScoutReady(w, m, _world.ScoutReadyTick(m));
                FrameEncoder.WriteMana(w, _world, m);
            }
        // Outside free play, every player's standing is sent so a player joining (or reconnecting)
        // late still sees where the game stands.
        if (_world.Match.Mode != GameMode.Free)
            for (int m = 0; m < _world.PlayerCount; m++)
                FrameEncoder.WritePlayerStatus(w, _world, m);
        // Diplomacy is known to the whole table, not by sight.
        if (_world.PlayerCount > 1)
        {
            FrameEncoder.WriteDiplomacy(w, _world);
            FrameEncoder.WriteAgreements(w, _world, Player);
        }
        TickFrameWriter.End(w);
    }

    public void WriteFrame(ProtocolWriter w)
    {
        // Route indexes the tables by entity id without a bounds check, so they must be grown
        // first.
        Grow();
        TickFrameWriter.Begin(w, _world.Tick);
        _shownThisTick.Clear();

        // A sector appears in at most one of Hidden and Shown per tick. Hiding first turns known
        // buildings into remembered ones; ShowSector then releases memory in the sectors that came
        // back.
        foreach (var sector in Hidden)
            HideSector(w, sector);

        foreach (var sector in Shown)
            ShowSector(w, sector);

        // Without a vision change nothing becomes visible by sector. An entity entering sight
        // otherwise arrives through its own events.
        if (Shown.Count > 0 || Hidden.Count > 0)
            SnapshotNewlyVisible(w);

        // Events go last, so _shownThisTick and this tick's snapshot marks can drop what the
        // resends and snapshots already carried.
        foreach (var e in _world.TickEvents)
            Route(w, e);
        TickFrameWriter.End(w);
    }

    // ----- routing -----

    void Route(ProtocolWriter w, in WorldEvent e)
    {
        switch (e.Kind)
        {
            case WorldEventKind.SettlerDied:
                // A settler the client never knew needs no death notice.
                if (_knownSettlers[e.Entity])
                {
                    FrameEncoder.WriteEvent(w, _world, e);
                    _knownSettlers[e.Entity] = false;
                }
                return;
            // A player's own matters only: mana and spells, strength abroad, scouting, alarms.
            case WorldEventKind.ManaChanged:
            case WorldEventKind.SpellCast:
            case WorldEventKind.StrengthChanged:
            case WorldEventKind.ScoutSent:
            case WorldEventKind.EnemySighted:
                if (IsSpectator || e.Player == Player) FrameEncoder.WriteEvent(w, _world, e);
                return;
            // Movement, work, loads and hits only go to a recipient that knows and sees the settler,
            // and not again after a snapshot of this tick already carried it.
            case WorldEventKind.Walk:
            case WorldEventKind.Work:
            case WorldEventKind.PickUp:
            case WorldEventKind.Drop:
            case WorldEventKind.SettlerHit:
            case WorldEventKind.Shot:
            case WorldEventKind.BoatLoad:
                if (_knownSettlers[e.Entity] && _settlerSnapshotTick[e.Entity] != _world.Tick && CanSeeSettler(e.Entity))
                    FrameEncoder.WriteEvent(w, _world, e);
                return;
            case WorldEventKind.SettlerSpawned:
            case WorldEventKind.SettlerAssigned:
            case WorldEventKind.SectorCrossed:
                RouteSettlerEvent(w, e);
                return;
            case WorldEventKind.BuildingPlaced:
            case WorldEventKind.BuildingChanged:
            case WorldEventKind.BuildingCaptured:
                RouteBuildingEvent(w, e);
                return;
            // Known to the whole table.
            case WorldEventKind.PlayerChanged:
            case WorldEventKind.DiplomacyChanged:
                FrameEncoder.WriteEvent(w, _world, e);
                return;
            // The land's height, terrain and wear go out whole on joining and no sector resend
            // carries them again, so their changes go to every recipient.
            case WorldEventKind.AltitudeChanged:
            case WorldEventKind.TerrainChanged:
            case WorldEventKind.WearChanged:
                FrameEncoder.WriteEvent(w, _world, e);
                return;
            // The whole agreement list is written at most once per tick.
            case WorldEventKind.AgreementsChanged:
                // Only the agreements' own player or a spectator receives them.
                if ((e.Player == Player || IsSpectator) && _agreementsWrittenTick != _world.Tick)
                {
                    FrameEncoder.WriteAgreements(w, _world, Player);
                    _agreementsWrittenTick = _world.Tick;
                }
                return;
            // These only ever belong to the player they're for.
            case WorldEventKind.MarkerPlaced:
            case WorldEventKind.OrdersChanged:
                if (IsSpectator || e.Player == Player)
                    FrameEncoder.WriteEvent(w, _world, e);
                return;
            // A sector already resent this tick or still hidden is skipped; it is sent in full once
            // vision returns.
            case WorldEventKind.TerritoryChanged:
                var (logicX, logicY) = Sectors.Of(e.Tile);
                if (CanSee((logicX, logicY)) && !_shownThisTick.Contains((logicX, logicY)))
                    FrameEncoder.WriteSectorTerritory(w, _world, (logicX, logicY));
                return;
            case WorldEventKind.BuildingRemoved:
                // A building that went dark stays remembered even if it is destroyed now.
                // ShowSector forgets it when its sector shows again.
                if (_knownBuildings[e.Entity])
                {
                    TickFrameWriter.ForgetBuilding(w, e.Entity);
                    _knownBuildings[e.Entity] = false;
                }
                return;
            // One visible tile of the rock's footprint releases the event.
            case WorldEventKind.RockChanged:
                // Tiles in a sector resent this tick are skipped, because that resend already
                // carried the rock.
                foreach (var tile in RockRules.Footprint(e.Rock, e.Tile))
                    if (CanSee(Sectors.Of(tile)) && !_shownThisTick.Contains(Sectors.Of(tile)))
                    {
                        FrameEncoder.WriteEvent(w, _world, e);
                        return;
                    }
                return;
            // Ground changes only matter where the recipient can see the tile; anything in fog is picked
            // up by the next sector resend.
            case WorldEventKind.TreePlanted:
            case WorldEventKind.TreeRemoved:
            case WorldEventKind.TreeFelled:
            case WorldEventKind.CropPlanted:
            case WorldEventKind.CropRemoved:
                var (tileX, tileY) = Sectors.Of(e.Tile);
                if (CanSee((tileX, tileY)) && !_shownThisTick.Contains((tileX, tileY)))
                    FrameEncoder.WriteEvent(w, _world, e);
                return;
            default:
                // Every event kind needs an explicit routing decision. An unhandled kind throws
                // instead of being sent unfiltered or dropped silently.
                throw new InvalidOperationException($"No routing for world event {e.Kind}.");
        }
    }

    void RouteSettlerEvent(ProtocolWriter w, in WorldEvent e)
    {
        int id = e.Entity;

        // A snapshot this tick already carried this settler's state; repeating it for each of its
        // events would drown the frame.
        if (_settlerSnapshotTick[id] == _world.Tick) return;

        // When the settler is neither seen nor known, nothing is written.
        bool knew = _knownSettlers[id];
        bool sees = CanSeeSettler(id);

        if (sees && knew)
        {
            FrameEncoder.WriteEvent(w, _world, e);
        }
        else if (sees && e.Kind == WorldEventKind.SettlerSpawned)
        {
            // The full event already carries the settler's complete state — no snapshot needed.
            FrameEncoder.WriteEvent(w, _world, e);
            _knownSettlers[id] = true;
        }
        else if (sees)
        {
            // Visible from hidden — whichever signal brought it back, the client re-paints the whole
            // entity from one snapshot.
            FrameEncoder.WriteSettlerSnapshot(w, _world, id);
            _knownSettlers[id] = true;
            _settlerSnapshotTick[id] = _world.Tick;
        }
        else if (knew)
        {
            // Known but out of sight, for example after moving into fog: the client drops it.
            TickFrameWriter.ForgetSettler(w, id);
            _knownSettlers[id] = false;
        }
    }

    void RouteBuildingEvent(ProtocolWriter w, in WorldEvent e)
    {
        int id = e.Entity;
        // A snapshot this tick already carries the building's current state.
        if (_buildingSnapshotTick[id] == _world.Tick)
            return;
        var building = _world.Buildings[id];
        bool knew = _knownBuildings[id];
        bool sees = CanSeeBuilding(building);

        // A building lost from sight here is dropped outright, not kept as remembered the way
        // HideSector keeps it.
        if (!sees)
        {
            if (knew)
            {
                TickFrameWriter.ForgetBuilding(w, id);
                _knownBuildings[id] = false;
            }
            return;
        }
        if (knew)
        {
            FrameEncoder.WriteEvent(w, _world, e);
            return;
        }
        if (e.Kind == WorldEventKind.BuildingPlaced)
        {
            FrameEncoder.WriteEvent(w, _world, e);
            _knownBuildings[id] = true;
        }
        else
        {
            // Any other event for an unknown visible building becomes a snapshot. The snapshot
            // also marks this tick, so the building's later events are skipped.
            SnapshotBuilding(w, building);
        }
    }

    void ShowSector(ProtocolWriter w, (int X, int Y) sector)
    {
        _shownThisTick.Add(sector);
        // A rock reaching into several shown sectors is therefore sent once per sector.
        _rocksShown.Clear();
        TickFrameWriter.SectorShown(w, sector.X, sector.Y);
        // A remembered building in this sector loses its memory. If removed, the client is told to
        // forget it; otherwise SnapshotNewlyVisible resends it, since it is visible and not known.
        foreach (var building in _world.Buildings)
        {
            if (!_rememberedBuildings[building.Id]) continue;
            var buildingSector = Sectors.Of(building.Tile);
            if (buildingSector.X != sector.X || buildingSector.Y != sector.Y) continue;
            _rememberedBuildings[building.Id] = false;
            if (building.Removed) TickFrameWriter.ForgetBuilding(w, building.Id);
        }
        // The sector's claimed land, once per shown sector.
        var territory = _world.Territory;
        if (territory is not null && territory.AnyOwned(sector))
            FrameEncoder.WriteSectorTerritory(w, _world, sector);

        // Then the trees, rocks and crops standing here.
        var map = _world.Map;
        // Sector (X,Y) covers columns X*16 through X*16+15, cut at the map edge. With 50 columns,
        // sector X=3 covers only columns 48 and 49.
        int right = Math.Min(map.Columns, (sector.X + 1) * Sectors.Size);
        int bottom = Math.Min(map.Height, (sector.Y + 1) * Sectors.Size);
        for (int row = sector.Y * Sectors.Size; row < bottom; row++)
            for (int column = sector.X * Sectors.Size; column < right; column++)
            {
                var tile = new HexCoord(column, row);
                // Coordinates inside this rectangle that the map doesn't contain are skipped.
                if (!map.Contains(tile)) continue;
                int matureTick = _world.TreeMatureTick(tile);
                // A zero tick is read as nothing planted; the crop check below works the same way.
                if (matureTick != 0) TickFrameWriter.TreePlanted(w, tile, matureTick);
                // A rock is sent from its origin tile. A non-origin tile sends it only when the
                // origin lies in another sector, since an origin in this sector is reached by this
                // loop anyway.
                if (_world.RockAt(tile) is { } rock)
                    // A rock whose origin lies in another sector is sent once, the first time any of its
                    // tiles here shows.
                    if (rock == tile || (Sectors.Of(rock) != sector && _rocksShown.Add(rock)))
                        TickFrameWriter.RockChanged(w, rock, _world.StoneAt(rock), _world.RockOn(rock).Size, _world.RockOn(rock).Levels);
                int ripeTick = _world.CropRipeTick(tile);
                if (ripeTick != 0) TickFrameWriter.CropPlanted(w, tile, ripeTick);
            }
    }

    void HideSector(ProtocolWriter w, (int X, int Y) sector)
    {
        TickFrameWriter.SectorHidden(w, sector.X, sector.Y);
        // Known buildings here become remembered without a message per building. The client keeps
        // them until the sector shows again.
        foreach (var building in _world.Buildings)
            if (_knownBuildings[building.Id])
            {
                var buildingSector = Sectors.Of(building.Tile);
                if (buildingSector.X != sector.X || buildingSector.Y != sector.Y) continue;
                _knownBuildings[building.Id] = false;
                _rememberedBuildings[building.Id] = true;
            }
        // Settlers the client can no longer see are forgotten.
        for (int i = 0; i < _world.SettlerCount; i++)
            if (_knownSettlers[i] && !CanSeeSettler(i))
            {
                // This runs once per hidden sector and checks every settler against current
                // vision, not just the ones in this sector.
                TickFrameWriter.ForgetSettler(w, i);
                _knownSettlers[i] = false;
            }
    }

    /// <summary>
    /// Snapshots every building and settler that is visible now but not yet known to the client.
    /// </summary>
    void SnapshotNewlyVisible(ProtocolWriter w)
    {
        foreach (var building in _world.Buildings)
            if (!_knownBuildings[building.Id] && CanSeeBuilding(building))
                SnapshotBuilding(w, building);

        for (int i = 0; i < _world.SettlerCount; i++)
            if (!_knownSettlers[i] && CanSeeSettler(i))
            {
                // Marking the snapshot tick stops the same tick's events for this settler from
                // repeating its state.
                FrameEncoder.WriteSettlerSnapshot(w, _world, i);
                _knownSettlers[i] = true;
                _settlerSnapshotTick[i] = _world.Tick;
            }
    }

    void SnapshotBuilding(ProtocolWriter w, Building building)
    {
        FrameEncoder.WriteBuildingSnapshot(w, building);
        _knownBuildings[building.Id] = true;
        // The client now holds live state, so any memory of the building is dropped.
        _rememberedBuildings[building.Id] = false;
        _buildingSnapshotTick[building.Id] = _world.Tick;
    }

    /// <summary>Keeps the per-entity tables as long as the world's entity lists — they only grow.</summary>
    void Grow()
    {
        Grow(ref _knownSettlers, ref _settlerSnapshotTick, _world.SettlerCount);
        Grow(ref _knownBuildings, ref _buildingSnapshotTick, _world.Buildings.Count);
        // _rememberedBuildings has no tick companion; it just follows _knownBuildings.
        if (_rememberedBuildings.Length < _knownBuildings.Length)
            Array.Resize(ref _rememberedBuildings, _knownBuildings.Length);
    }

    static void Grow(ref bool[] known, ref int[] snapshotTick, int count)
    {
        if (known.Length >= count) return;

        // Doubling keeps growth amortised: a table of 8 needing 9 grows to 16, and an empty table
        // needing 5 grows to 5.
        int newLength = Math.Max(count, known.Length * 2);
        // known and snapshotTick are always resized together, so either length gives the old size.
        int oldLength = snapshotTick.Length;
        Array.Resize(ref known, newLength);   // new entities default to "the client doesn't know them"
        Array.Resize(ref snapshotTick, newLength);
        // A default of 0 would read as "snapshotted on tick 0".
        Array.Fill(snapshotTick, -1, oldLength, newLength - oldLength);   // "never this tick"
    }
}
