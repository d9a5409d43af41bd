/*
 * Keeps one client's picture of a running game, built only from server messages. Apply sends map
 * chunks into the HexMap and tick frames into ApplyFrame, which advances Tick, drops expired shots
 * and deaths, applies each event in order, updates sight, shows ground held back until seen, and
 * marks buildings witnessed. Events write into dictionaries keyed by id, tile or player and bump
 * version counters that readers compare to decide what to redraw. Footprint and covering lookups
 * are computed lazily and cleared whenever buildings change. An instance is built from the
 * WelcomeMessage, and every later message goes through Apply.
 */
using System.Collections.Immutable;
using System.Numerics;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>
/// The game as one client sees it: its own player's map, buildings and settlers, plus everyone's
/// flags. Only events move this forward.
/// <para/>
/// Changes arrive in ticks. Every accessor reads the world as of the last applied tick.
/// </summary>
public sealed class ClientWorld
{
    /// <summary>
    /// Any welcome announcing another protocol number makes the constructor throw.
    /// </summary>
    private const ushort ClientProtocol = 43;
    /// <summary>
    /// Side of a square sector in columns and rows; SetSectorOwners and ClearSectorOwners derive a
    /// sector's tile bounds from it, e.g. sector (2, 1) spans columns 32 to 47 and rows 16 to 31,
    /// clipped to the map.
    /// </summary>
    private const int SectorSize = 16;

    /// <summary>
    /// Filled by SettlerSpawned and SettlerSnapshot, emptied by SettlerDied and ForgetSettler;
    /// other settler events for an absent id throw through Settler().
    /// </summary>
    private readonly Dictionary<int, ClientSettler> _settlers = [];
    /// <summary>
    /// Removed only by ForgetBuilding; hiding a sector just marks its buildings Remembered.
    /// </summary>
    private readonly Dictionary<int, ClientBuilding> _buildings = [];
    /// <summary>
    /// Non-expansion buildings by anchor tile; an entry is removed only while it still points at
    /// the very building being dropped, so a newer building on that tile keeps its place.
    /// </summary>
    private readonly Dictionary<HexCoord, ClientBuilding> _buildingAtTile = [];
    /// <summary>
    /// Sight.Version at the time _covering was built; a different version forces a rebuild because
    /// Shows depends on what is seen.
    /// </summary>
    private int _coveringSight;
    private Dictionary<HexCoord, ClientBuilding>? _covering;
    /// <summary>
    /// Null means stale; AddBuilding, RemoveBuilding and a stage change in SetStock clear it, and
    /// Footprints() rebuilds it on the next read.
    /// </summary>
    private (HashSet<HexCoord> InFootprint, HashSet<HexCoord> InSolidBody,
              HashSet<HexCoord> Settled)? _footprints;
    /// <summary>
    /// Tile to the tick the server sent with TreePlanted; entries in a hidden sector are dropped.
    /// </summary>
    private readonly Dictionary<HexCoord, int> _trees = [];
    /// <summary>
    /// Keyed by the pile's own tile; _rockGround holds every tile under any pile, written in
    /// RockChanged and cleared through RemoveRock.
    /// </summary>
    private readonly Dictionary<HexCoord, ClientRock> _rocks = [];
    private readonly HashSet<HexCoord> _rockGround = [];
    private readonly Dictionary<HexCoord, int> _crops = [];
    /// <summary>A ground mark's resource and how much is left.</summary>
    private readonly Dictionary<HexCoord, (Resource Deposit, int Left)> _markers = [];
    /// <summary>
    /// A missing key reads as an empty chain that does not run on its own.
    /// </summary>
    private readonly Dictionary<(int Player, BuildingType Workshop), (IReadOnlyList<Good> Steps, bool Auto)> _orders = [];
    /// <summary>
    /// Only ever appended to here, so readers pair it with GroundVersion to tell when new entries
    /// came in.
    /// </summary>
    private readonly List<HexCoord> _groundChanges = [];
    /// <summary>
    /// Per-player values taken as sent; an absent player reads as 0 or the default standing.
    /// </summary>
    private readonly Dictionary<int, int> _strength = [];
    private readonly Dictionary<int, int> _scoutReady = [];
    private readonly Dictionary<int, (PlayerStatus Status, int Progress)> _standing = [];

    /// <summary>Relations as of the last snapshot: <c>_relations[p * n + o]</c>, with the game's n.</summary>
    private Relation[] _relations = [];
    /// <summary>
    /// Each array is replaced whole by a Diplomacy or Agreements event, never edited in place.
    /// </summary>
    private DiplomacyNotice[] _notices = [];
    private DiplomacyProposal[] _proposals = [];
    private TradeAgreement[] _agreements = [];

    /// <summary>The sectors the client can see right now. <see cref="_buildings"/> stay once
    /// revealed (memory); trees, rocks and crops follow presence.</summary>
    private readonly HashSet<(int, int)> _visibleSectors = [];

    /// <summary>Owner of every tile, player + 1, so 0 is unclaimed.</summary>
    private readonly short[] _owner;

    /// <summary>Who's out scouting — kept from events, so sight doesn't walk all settlers.</summary>
    private readonly HashSet<int> _scoutIds = [];

    private readonly Dictionary<int, int> _mana = [];
    /// <summary>
    /// Per player, one cost per spell, indexed by the spell's numeric value.
    /// </summary>
    private readonly Dictionary<int, int[]> _spellCosts = [];
    /// <summary>
    /// Timed spell effects; Until is the tick an effect ends, computed as cast tick plus duration.
    /// </summary>
    private readonly List<(int Player, Spell Spell, HexCoord Tile, int Until)> _effects = [];
    /// <summary>
    /// Fixed at construction from the welcome; FactionOf maps out-of-range players to Forest.
    /// </summary>
    private readonly Faction[] _factions;

    /// <summary>
    /// Hear drops happenings more than this many ticks older than the current tick.
    /// </summary>
    public const int HeardMemoryTicks = 28;
    private readonly List<Heard> _heard = [];
    /// <summary>
    /// ApplyFrame drops deaths older than this before applying a frame's events.
    /// </summary>
    public const int DeathMemoryTicks = 56;
    private readonly List<Death> _deaths = [];
    private readonly List<Shot> _shots = [];
    /// <summary>
    /// A shot recorded at tick 100 survives through tick 128 and is dropped by the first frame with
    /// tick 129 or later.
    /// </summary>
    private const int ShotMemoryTicks = 28;
    /// <summary>Ground the server changed on a tile this player doesn't see yet, by tile index; shown,
    /// in <see cref="ShowGround"/>, the moment it is seen.</summary>
    private readonly Dictionary<int, Terrain> _unseenGround = [];
    /// <summary>
    /// Scratch list reused by ApplyFrame so _unseenGround is not changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<(int Index, Terrain Drawn)> _revealed = [];
    /// <summary>
    /// Sight.Version at the last reveal pass; -1 guarantees the first pass runs.
    /// </summary>
    private int _groundSight = -1;
    /// <summary>
    /// Tile to the tick its crop or cosmetic cover was cleared; GroundCover reads it to scale
    /// regrowth.
    /// </summary>
    private readonly Dictionary<HexCoord, int> _bared = [];

    public ClientWorld(WelcomeMessage welcome)
    {
        // Checked before anything is built, so a mismatched server never yields a half-made world.
        if (welcome.ProtocolVersion != ClientProtocol)
            throw new ProtocolException($"Server speaks protocol {welcome.ProtocolVersion}, client {ClientProtocol}.");

        IsSpectator = welcome.Role == ClientRole.Spectator;
        // A spectator gets player -1, which RelationOf treats as out of range and FactionOf maps
        // to Forest.
        PlayerId = IsSpectator ? -1 : welcome.PlayerId;
        PlayerCount = welcome.PlayerCount;
        // Starts all grass; the real terrain, altitude and fish come later as chunk messages
        // through Apply.
        Map = new HexMap(welcome.MapWidth, welcome.MapHeight, Terrain.Grass, welcome.MapShape);
        Tick = welcome.Tick;
        StartTile = welcome.StartTile;
        Sandbox = welcome.Sandbox;
        Match = welcome.Match;
        _factions = [.. Enumerable.Range(0, welcome.PlayerCount).Select(welcome.FactionOf)];
        // All zero, meaning every tile starts unclaimed.
        _owner = new short[Map.TileCount];
        // Created last, after Map and _owner exist, since the sight is handed this instance.
        Sight = new ClientSight(this);
    }

    public ClientSight Sight { get; }

    /// <summary>Sees a tile this tick — always, for the spectator: there's no fog to lift.</summary>
    public bool IsSeen(HexCoord tile) => IsSpectator ? Map.Contains(tile) : Sight.IsSeen(tile);
    /// <summary>On the side of the player at the screen: themself and their allies.</summary>
    public bool OnSide(int player) => IsSpectator || player == PlayerId || Allied(PlayerId, player);

    /// <summary>Shown from memory: remembered, or someone else's building on a tile not seen now.</summary>
    public bool LooksRemembered(ClientBuilding building) => building.Remembered
        || (!OnSide(building.Player) && !IsSeen(building.Tile));
    /// <summary>Drawn: once witnessed, on this player's side, or on a tile seen now.</summary>
    public bool Shows(ClientBuilding building) => building.Witnessed || OnSide(building.Player) || IsSeen(building.Tile);
    /// <summary>Drawn: on this player's side, or standing on a tile seen at the given tick.</summary>
    public bool ShowsSettler(ClientSettler settler, int tick) => OnSide(settler.Player) || IsSeen(settler.TileAt(Map, tick));

    public bool Sandbox { get; }

    /// <summary>
    /// Stored values are player + 1, so a stored 3 returns player 2, a stored 0 returns -1, and an
    /// off-map tile also returns -1.
    /// </summary>
    public int OwnerOf(HexCoord tile) => Map.Contains(tile) ? _owner[Map.IndexOf(tile)] - 1 : -1;

    /// <summary>Bumps whenever a sector's land changes hands, so the renderer strokes it again.</summary>
    public int TerritoryVersion { get; private set; }

    /// <summary>No settlers and no sight of their own.</summary>
    public bool IsSpectator { get; }
    public HexCoord StartTile { get; }
    public int PlayerId { get; }
    public int PlayerCount { get; }

    public HexMap Map { get; }

    /// <summary>The tick the client's data is complete through; rendering may run ahead of it.</summary>
    public int Tick { get; private set; }

    public IReadOnlyDictionary<int, ClientSettler> Settlers => _settlers;
    public IReadOnlyDictionary<int, ClientBuilding> Buildings => _buildings;
    /// <summary>Standing trees, mapped to the tick the server gave for this tile.</summary>
    public IReadOnlyDictionary<HexCoord, int> Trees => _trees;
    public ClientBuilding? BuildingAt(HexCoord tile) => _buildingAtTile.GetValueOrDefault(tile);
    /// <summary>The shown building whose footprint covers a tile.</summary>
    public ClientBuilding? BuildingCovering(HexCoord tile)
    {
        // An anchor building takes precedence; if it is not shown, the answer is null and other
        // footprints over the tile are not consulted.
        if (BuildingAt(tile) is { } exact) return Shows(exact) ? exact : null;
        // Rebuilt lazily: on first use, after a building change nulls it, or once sight has moved
        // on.
        if (_covering is null || _coveringSight != Sight.Version)
        {
            _covering = [];
            _coveringSight = Sight.Version;
            // By id: first finder wins, and two buildings over one tile never happen to disagree.
            foreach (var building in _buildings.Values.OrderBy(b => b.Id))
                if (!BuildingRules.IsExpansion(building.Type) && Shows(building))
                    foreach (var under in building.Footprint) _covering.TryAdd(under, building);
        }
        return _covering.GetValueOrDefault(tile);
    }

    /// <summary>Whether a building of this kind can be put on this tile, judged from
    /// whatever the player knows of the world.</summary>
    public bool CanBuildAt(HexCoord tile, BuildingType type = 0, int turn = 0)
    {
        // The footprint depends on kind, this player's faction, anchor tile and turn.
        var footprint = BuildingRules.Footprint(type, Faction, tile, turn).ToHashSet();
        // Each tile must be on the map, of terrain the building can stand on, in a visible sector,
        // owned by this player unless in sandbox, and clear of trees, rock ground and crops.
        foreach (var t in footprint)
            if (!Map.Contains(t) || !BuildingRules.CanStandOn(type, Map[t]) || !_visibleSectors.Contains(Sectors.Of(t))
                || (!Sandbox && OwnerOf(t) != PlayerId)
                || _trees.ContainsKey(t) || _rockGround.Contains(t) || _crops.ContainsKey(t))
                return false;
        // Taken counts construction sites too, not just finished buildings.
        var (taken, solid, _) = Footprints();
        if (footprint.Any(taken.Contains)) return false;
        // A dock lands its door on the shore, and only where a berth is in reach.
        if (type == BuildingType.Dock && (!DockRules.DoorOnShore(Map, tile)
                                          || DockRules.Berth(Map, tile, Faction, turn) is null))
            return false;
        // The way-out test treats both existing solid bodies and the new building's own body as
        // walls.
        var walled = BuildingRules.SolidBody(type, Faction, tile, turn).ToHashSet();
        if (!BuildingRules.HasWayOut(Map, tile, t => solid.Contains(t) || walled.Contains(t))) return false;
        // The slope check runs last and is told which tiles other footprints already cover.
        return Levelling.IsGentleEnough(Map, type, Faction, tile, turn, taken.Contains);
    }

    /// <summary>On a building's footprint.</summary>
    public bool InFootprint(HexCoord tile) => Footprints().InFootprint.Contains(tile);
    /// <summary>Inside a building's solid body.</summary>
    public bool InSolidBody(HexCoord tile) => Footprints().InSolidBody.Contains(tile);

    /// <summary>
    /// Expansions are left out of all three sets; Settled takes only footprints of buildings past
    /// the site stage.
    /// </summary>
    private (HashSet<HexCoord> InFootprint, HashSet<HexCoord> InSolidBody, HashSet<HexCoord> Settled) Footprints()
    {
        if (_footprints is not null) return _footprints.Value;
        var inFootprint = new HashSet<HexCoord>();
        var inSolidBody = new HashSet<HexCoord>();
        var settled = new HashSet<HexCoord>();
        foreach (var b in _buildings.Values)
            if (!BuildingRules.IsExpansion(b.Type))
            {
                inFootprint.UnionWith(b.Footprint);
                inSolidBody.UnionWith(b.SolidBody);
                if (!b.IsSite) settled.UnionWith(b.Footprint);
            }
        // Storing and returning in one step fills the cache that the next call returns directly.
        return (_footprints = (inFootprint, inSolidBody, settled)).Value;
    }

    public IReadOnlyDictionary<HexCoord, ClientRock> Rocks => _rocks;
    /// <summary>A rock pile's ground: it counts as occupied for building.</summary>
    public bool IsRockGround(HexCoord tile) => _rockGround.Contains(tile);
    public IReadOnlyDictionary<HexCoord, int> Crops => _crops;

    public IReadOnlyDictionary<HexCoord, (Resource Deposit, int Left)> Markers => _markers;

    /// <summary>Bumps when a ground mark is set or changed.</summary>
    public int MarkersVersion { get; private set; }

    /// <summary>The chain a player's workshop of this kind is ordered to make, and whether it runs on its own.</summary>
    public (IReadOnlyList<Good> Steps, bool Auto) Orders(int player, BuildingType workshop)
        => _orders.TryGetValue((player, workshop), out var orders) ? orders : ([], false);

    public (IReadOnlyList<Good> Steps, bool Auto) ToolOrders(int player)
        => Orders(player, BuildingType.Toolsmith);

    /// <summary>
    /// 0 when no event has reported this player yet.
    /// </summary>
    public int StrengthAbroad(int player) => _strength.GetValueOrDefault(player);
    public int ScoutReadyTick(int player) => _scoutReady.GetValueOrDefault(player);

    public Alarm? LastAlarm { get; private set; }
    public int AlarmsVersion { get; private set; }

    /// <summary>Everyone is allied with themself; until a snapshot for this game's players has
    /// arrived, everyone else is at war.</summary>
    public Relation RelationOf(int player, int other)
    {
        // The self check comes first, so even the spectator's -1 is allied with itself.
        if (player == other) return Relation.Alliance;
        // Unsigned casts turn negatives into huge values, so one comparison rejects -1 and
        // too-large ids alike.
        if ((uint)player >= (uint)PlayerCount || (uint)other >= (uint)PlayerCount) return Relation.War;
        // Row-major by player: with 3 players, player 1 toward player 2 is index 1 * 3 + 2 = 5;
        // until an array of n * n arrives, the answer is War.
        return _relations.Length == PlayerCount * PlayerCount ? _relations[player * PlayerCount + other] : Relation.War;
    }

    public bool AtWar(int player, int other) => RelationOf(player, other) == Relation.War;
    public bool Allied(int player, int other) => RelationOf(player, other) == Relation.Alliance;

    public IReadOnlyList<DiplomacyNotice> Notices => _notices;
    public IReadOnlyList<DiplomacyProposal> Proposals => _proposals;
    public int DiplomacyVersion { get; private set; }
    public IReadOnlyList<TradeAgreement> Agreements => _agreements;
    public int AgreementsVersion { get; private set; }

    public int Mana(int player) => _mana.GetValueOrDefault(player);
    public int SpellCost(Spell spell)
        => _spellCosts.TryGetValue(PlayerId, out var costs) ? costs[(int)spell] : SpellRules.BaseCost(spell);
    public IReadOnlyList<(int Player, Spell Spell, HexCoord Tile, int Until)> Effects => _effects;

    public int SpellsCast { get; private set; }

    /// <summary>
    /// Players outside the welcome's range, including the spectator's -1, get Forest.
    /// </summary>
    public Faction FactionOf(int player) => player >= 0 && player < _factions.Length ? _factions[player] : Faction.Forest;
    public Faction Faction => FactionOf(PlayerId);

    public BuildingCost CostOf(BuildingType type) => FactionRules.Cost(type, Faction);

    /// <summary>World mode for this game (see <see cref="MatchRules"/>).</summary>
    public MatchRules Match { get; }

    /// <summary>
    /// A player with no standing yet reads as the default status and progress 0.
    /// </summary>
    public PlayerStatus StatusOf(int player) => _standing.GetValueOrDefault(player).Status;
    public int ProgressOf(int player) => _standing.GetValueOrDefault(player).Progress;
    /// <summary>Bumps whenever a standing arrives.</summary>
    public int StandingVersion { get; private set; }

    public int OrdersVersion { get; private set; }
    public IReadOnlySet<(int X, int Y)> VisibleSectors => _visibleSectors;
    public int GroundVersion { get; private set; }
    public IReadOnlyList<HexCoord> GroundChanges => _groundChanges;

    public int TerrainVersion { get; private set; }
    public int TreesVersion { get; private set; }
    public int BuildingsVersion { get; private set; }
    /// <summary>Bumps when a building is added or removed.</summary>
    public int FootprintsVersion { get; private set; }
    public int VisibilityVersion { get; private set; }

    public event Action<CommandResultMessage>? CommandResultReceived;

    /// <summary>Routes an incoming message: map chunks into the map, frames into the world,
    /// command results to whoever subscribed to them.</summary>
    public void Apply(ServerMessage message)
    {
        // Message types not listed here are ignored without error.
        switch (message)
        {
            case TerrainChunkMessage terrain:
                // All three chunk kinds write straight into the map and share one TerrainVersion
                // bump.
                TerrainTransfer.Apply(Map, terrain); TerrainVersion++; break;
            case AltitudeChunkMessage land:
                TerrainTransfer.Apply(Map, land); TerrainVersion++; break;
            case FishChunkMessage fish:
                TerrainTransfer.Apply(Map, fish); TerrainVersion++; break;
            case TickFrameMessage frame: ApplyFrame(frame); break;
            case CommandResultMessage result: CommandResultReceived?.Invoke(result); break;
            // These belong only to the handshake, before this object exists.
            case WelcomeMessage or HandshakeRejectedMessage:
                throw new ProtocolException($"Unexpected {message.GetType().Name} during a game.");
        }
    }

    private void ApplyFrame(TickFrameMessage frame)
    {
        // A repeated tick is accepted; only going backwards throws.
        if (frame.Tick < Tick)
            throw new ProtocolException($"Frame for tick {frame.Tick} arrived after tick {Tick}.");
        Tick = frame.Tick;

        // Expiry is measured against the new tick before its events add fresh entries.
        _shots.RemoveAll(s => Tick - s.Tick > ShotMemoryTicks);
        _deaths.RemoveAll(d => Tick - d.Tick > DeathMemoryTicks);
        // Order matters: events refer to settlers and buildings added by earlier events, even
        // within one frame.
        foreach (var e in frame.Events) ApplyEvent(e);

        // Ground that came into sight this tick is shown as the server last gave it.
        Sight.Update(_scoutIds);
        // Rescanning only when sight changed keeps ground hidden while nothing new is seen.
        if (_unseenGround.Count > 0 && Sight.Version != _groundSight)
        {
            _groundSight = Sight.Version;
            _revealed.Clear();
            // Candidates are collected first, then removed, since removing during enumeration
            // would throw.
            foreach (var (index, drawn) in _unseenGround)
                if (Sight.SeenAt(index)) _revealed.Add((index, drawn));
            foreach (var (index, drawn) in _revealed)
            {
                _unseenGround.Remove(index);
                ShowGround(index, drawn);
            }
        }

        // Witnessed never reverts, and Shows relies on it to keep drawing a building seen once.
        foreach (var building in _buildings.Values)
            if (!building.Witnessed && (OnSide(building.Player) || IsSeen(building.Tile)))
                building.Witnessed = true;
    }

    private void ApplyEvent(in WireEvent e)
    {
        switch (e.Kind)
        {
            case WireEventKind.BuildingPlaced:
                // AddBuilding replaces any building with the same id; SetStock then copies the
                // shared fields.
                SetStock(AddBuilding(new ClientBuilding(e.Id, e.Player, e.BuildingType, e.Tile, e.Faction, e.Turn)), e);
                BuildingsVersion++;
                Hear(Happening.Placed, e.Tile, e.Player);
                break;

            case WireEventKind.BuildingStock:
                var current = Building(e.Id);
                // Only these fields bump BuildingsVersion; changes to the others, such as priority
                // or stock, are copied silently.
                if (current.Stage != e.Stage || current.Progress != e.Progress
                    || current.Demolishing != e.Demolishing || current.Stopped != e.Stopped
                    || current.Expansions != e.Expansions) BuildingsVersion++;
                // Finished is heard only on the site to finished step, not on later stock updates.
                if (current.Stage == BuildingStage.Site && e.Stage == BuildingStage.Finished)
                    Hear(Happening.Finished, current.Tile, current.Player);
                // Output is read before SetStock so a rise can be heard as a mine carting out
                // goods.
                var held = current.Output;
                SetStock(current, e);
                if (current.Output > held && BuildingRules.IsMine(current.Type) && !current.IsSite)
                    Hear(Happening.Carted, current.Tile, current.Player);
                break;

            case WireEventKind.SettlerAssigned:
                var changed = Settler(e.Id);
                // Any change of kind except soldier to soldier counts as retraining, e.g. a worker
                // turning soldier gets fresh Hp while a soldier changing kind keeps its Hp.
                var retrained = changed.Kind != e.SettlerKind
                    && (!MilitaryRules.IsSoldier(changed.Kind) || !MilitaryRules.IsSoldier(e.SettlerKind));
                changed.Kind = e.SettlerKind;
                // Called after the new kind is set, since the scout test reads the kind.
                TrackScout(changed);
                changed.Home = e.Home;
                changed.Rank = e.Rank;
                if (retrained) changed.Hp = MilitaryRules.StartingHp(e.SettlerKind, e.Rank);
                break;

            case WireEventKind.BuildingSnapshot:
                // Same as placement, but silent: it restores a building rather than reporting a
                // new one.
                SetStock(AddBuilding(new ClientBuilding(e.Id, e.Player, e.BuildingType, e.Tile, e.Faction, e.Turn)), e);
                BuildingsVersion++;
                break;

            case WireEventKind.SettlerSpawned:
                // A spawn overwrites any settler with that id and starts at the kind's full Hp for
                // its rank.
                TrackScout(_settlers[e.Id] = new ClientSettler(e.Id, e.Player, e.SettlerKind, e.Home, e.Tile)
                {
                    Rank = e.Rank,
                    Hp = MilitaryRules.StartingHp(e.SettlerKind, e.Rank),
                });
                break;

            case WireEventKind.Walk:
                // The walk starts at the current tick; a missing path counts as standing still.
                Settler(e.Id).StartWalk(Map, e.Tile, Tick, e.Path ?? Array.Empty<HexDirection>(), e.Task, e.Pace, null);
                break;

            case WireEventKind.Work:
                // Here the event gives a duration; the end tick is the current tick plus that
                // duration.
                Settler(e.Id).StartWork(Map, Tick, Tick + e.Duration, e.Task);
                break;

            case WireEventKind.PickUp:
                Settler(e.Id).Carrying = e.Good;
                break;

            case WireEventKind.Drop:
                Settler(e.Id).Carrying = null;
                break;

            case WireEventKind.TreePlanted:
                // Planting over an existing tree just replaces its tick.
                _trees[e.Tile] = e.AtTick;
                TreesVersion++;
                break;

            case WireEventKind.SectorTerritory:
                SetSectorOwners((e.SectorX, e.SectorY), e.Owners);
                break;

            case WireEventKind.Marker:
                _markers[e.Tile] = (e.Deposit, e.Amount);
                MarkersVersion++;
                break;

            case WireEventKind.SettlerHit:
                var hurt = Settler(e.Id);
                // Amount is the new Hp; a hit is heard only when Hp actually falls.
                if (e.Amount < hurt.Hp) Hear(Happening.Hit, hurt.TileAt(Map, Tick), hurt.Player, hurt.Kind);
                hurt.Hp = e.Amount;
                break;

            case WireEventKind.Shot:
                var shooter = Settler(e.Id);
                // Amount 1 marks a volley; the shot's tile is where it lands, while the sound
                // comes from the shooter.
                _shots.Add(new Shot(e.Id, e.Tile, e.Amount == 1, Tick));
                Hear(Happening.Shot, shooter.TileAt(Map, Tick), shooter.Player, shooter.Kind);
                break;

            case WireEventKind.BoatLoad:
                var archer = Settler(e.Id);
                archer.Ammunition = e.Amount;
                archer.Bowmen = e.Initial;
                break;

            case WireEventKind.SettlerDied:
                // Unlike other settler events, a death for an unknown id is removed quietly
                // instead of throwing.
                if (_settlers.TryGetValue(e.Id, out var died))
                {
                    _deaths.Add(new Death(died, Tick));
                    Hear(Happening.Died, died.TileAt(Map, Tick), died.Player, died.Kind);
                }
                _settlers.Remove(e.Id);
                _scoutIds.Remove(e.Id);
                break;

            case WireEventKind.BuildingCaptured:
                // Capture changes only the owner; id and tile stay as they were.
                Building(e.Id).Player = e.Player;
                BuildingsVersion++;
                Hear(Happening.Captured, Building(e.Id).Tile, e.Player);
                break;

            case WireEventKind.Strength:
                _strength[e.Player] = e.Amount;
                break;

            case WireEventKind.ScoutReady:
                _scoutReady[e.Player] = e.AtTick;
                break;

            case WireEventKind.EnemySighted:
                // Only the latest alarm is kept; AlarmsVersion tells readers one arrived.
                LastAlarm = new Alarm(Tick, e.Player, e.Id, e.Tile);
                AlarmsVersion++;
                Hear(Happening.Alarm, e.Tile, e.Player);
                break;

            case WireEventKind.Agreements:
                _agreements = e.Agreements;
                AgreementsVersion++;
                break;

            case WireEventKind.Diplomacy:
                // Amount carries the player count so the relations array can be checked to be n by
                // n.
                if (e.Amount != PlayerCount)
                    throw new ProtocolException($"Diplomacy for {e.Amount} players in a game of {PlayerCount}.");
                _relations = e.Relations;
                _notices = e.Notices;
                _proposals = e.Proposals;
                DiplomacyVersion++;
                break;

            case WireEventKind.Mana:
                _mana[e.Player] = e.Amount;
                // Costs are stored per player, though SpellCost reads only this player's.
                _spellCosts[e.Player] = e.Costs;
                break;

            case WireEventKind.SpellCast:
                // Expired effects are pruned only when a cast arrives, so Effects can still list
                // entries whose Until has passed.
                _effects.RemoveAll(x => x.Until <= Tick);
                // A cast without duration leaves no effect but is still counted and heard.
                if (e.Duration > 0) _effects.Add((e.Player, e.Spell, e.Tile, Tick + e.Duration));
                SpellsCast++;
                Hear(e.Spell == Spell.Burning ? Happening.Burning : Happening.Spell, e.Tile, e.Player);
                break;

            case WireEventKind.PlayerStatus:
                // Only this player's own change into a non-playing status is heard, placed at the
                // start tile.
                if (e.Player == PlayerId && StatusOf(e.Player) != e.Status && e.Status != PlayerStatus.Playing)
                    Hear(e.Status == PlayerStatus.Won ? Happening.Won : Happening.Lost, StartTile, e.Player);
                _standing[e.Player] = (e.Status, e.Amount);
                StandingVersion++;
                break;

            case WireEventKind.WearChanged:
                // Amount carries the wear value in its low byte.
                Map.SetWearAt(Map.IndexOf(e.Tile), (Wear)(byte)e.Amount);
                break;

            case WireEventKind.TerrainChanged:
                var ground = (Terrain)(byte)e.Amount;
                var at = Map.IndexOf(e.Tile);
                // Cosmetic ground never enters the base terrain; it reaches the drawn layer only
                // through ShowGround.
                if (!TerrainRules.Info(ground).Cosmetic && Map.TerrainAt(at) != ground)
                {
                    Map.SetTerrainAt(at, ground);
                    _groundChanges.Add(e.Tile);
                    GroundVersion++;
                }
                // Held back until the tile is seen; a later change to the same hidden tile
                // replaces the held one, and a spectator sees everything at once.
                if (!IsSpectator && !Sight.SeenAt(at))
                {
                    _unseenGround[at] = ground;
                    break;
                }
                _unseenGround.Remove(at);
                ShowGround(at, ground);
                break;

            case WireEventKind.AltitudeChanged:
                // A change to the same height is ignored, so nothing is redrawn.
                if (Map.Altitude(e.Tile) != e.Amount)
                {
                    Map.SetAltitude(e.Tile, e.Amount);
                    _groundChanges.Add(e.Tile);
                    GroundVersion++;
                }
                break;

            case WireEventKind.WorkshopOrders:
                _orders[(e.Player, e.BuildingType)] = (e.Orders, e.Auto);
                OrdersVersion++;
                break;

            case WireEventKind.CropPlanted:
                // Crops share TreesVersion with trees and rocks.
                _crops[e.Tile] = e.AtTick;
                TreesVersion++;
                break;

            case WireEventKind.CropRemoved:
                if (_crops.Remove(e.Tile))
                {
                    TreesVersion++;
                    // Only a crop that was really there starts a regrowth timer.
                    _bared[e.Tile] = Tick;
                }
                break;

            case WireEventKind.RockChanged:
                // Amount 0 means the pile is gone; otherwise it is the pile's new amount.
                if (e.Amount == 0) RemoveRock(e.Tile);
                else
                {
                    // Replacing a pile clears the old footprint before the new one is marked, so a
                    // shrinking size frees the former ground.
                    RemoveRock(e.Tile);
                    _rocks[e.Tile] = new ClientRock(e.Amount, e.Rock, e.Initial);
                    foreach (var t in RockRules.Footprint(e.Rock, e.Tile)) _rockGround.Add(t);
                }
                TreesVersion++;
                break;

            case WireEventKind.TreeRemoved:
                if (_trees.Remove(e.Tile))
                {
                    TreesVersion++;
                    // A felled tree is heard with no player, -1.
                    Hear(Happening.TreeFelled, e.Tile, -1);
                }
                break;

            case WireEventKind.SettlerSnapshot:
                ApplySettlerSnapshot(e);
                break;

            case WireEventKind.ForgetSettler:
                // Forgetting drops the settler without a death record or sound.
                _settlers.Remove(e.Id);
                _scoutIds.Remove(e.Id);
                break;

            case WireEventKind.ForgetBuilding:
                if (RemoveBuilding(e.Id)) BuildingsVersion++;
                break;

            case WireEventKind.SectorShown:
                // Add returns false for a sector already visible, so repeats do not bump the
                // version.
                if (_visibleSectors.Add((e.SectorX, e.SectorY))) VisibilityVersion++;
                break;

            case WireEventKind.SectorHidden:
                HideSector((e.SectorX, e.SectorY));
                break;

            default:
                // Any kind not handled above stops the client instead of being skipped.
                throw new ProtocolException($"Unhandled event {e.Kind}.");
        }
    }

    public IReadOnlyList<Heard> Happenings => _heard;

    /// <summary>Announces something for this player to hear; old ones are forgotten, and no more
    /// than 256 are kept at once.</summary>
    private void Hear(Happening what, HexCoord tile, int player, SettlerKind kind = default)
    {
        // Old entries are pruned first; once 256 remain, newer happenings are dropped rather than
        // older ones.
        _heard.RemoveAll(h => Tick - h.Tick > HeardMemoryTicks);
        if (_heard.Count < 256) _heard.Add(new Heard(what, tile, Tick, player, kind));
    }

    public IReadOnlyList<Death> Deaths => _deaths;
    public IReadOnlyList<Shot> Shots => _shots;

    private void ApplySettlerSnapshot(in WireEvent e)
    {
        // A snapshot builds a fresh settler that replaces any old one; Hp comes from Amount, not
        // from the starting value.
        var settler = new ClientSettler(e.Id, e.Player, e.SettlerKind, e.Home, e.Tile)
        {
            Carrying = e.Carrying,
            Rank = e.Rank,
            Hp = e.Amount,
        };
        switch (e.State)
        {
            case SettlerState.Walking:
                // A snapshot walk starts at AtTick and carries its step costs, unlike a live Walk
                // event.
                settler.StartWalk(Map, e.Tile, e.AtTick, e.Path ?? Array.Empty<HexDirection>(), e.Task, e.Pace, e.StepCosts);
                break;
            case SettlerState.Working:
                // For a working settler AtTick is the tick the work ends, while the start is now.
                settler.StartWork(Map, Tick, e.AtTick, e.Task);
                break;
        }
        TrackScout(_settlers[e.Id] = settler);
    }

    /// <summary>Keeps the scout registry in step with a settler's kind.</summary>
    private void TrackScout(ClientSettler settler)
    {
        // Run on every spawn, snapshot and kind change, so sight can read scouts without walking
        // all settlers.
        if (Boats.LooksOut(settler.Kind)) _scoutIds.Add(settler.Id);
        else _scoutIds.Remove(settler.Id);
    }

    /// <summary>A sector went out of sight: its land, trees, rocks and crops are forgotten,
    /// its buildings remembered.</summary>
    private void HideSector((int X, int Y) sector)
    {
        // Ownership and per-sector data are cleared whether or not the sector was marked visible.
        if (_visibleSectors.Remove(sector)) VisibilityVersion++;
        ClearSectorOwners(sector);
        TreesVersion++;
        BuildingsVersion++;
        foreach (var tile in _trees.Keys.Where(t => Sectors.Of(t) == sector).ToList())
            _trees.Remove(tile);
        // A pile whose footprint crosses sectors stays while any of those sectors is still
        // visible; this works because the hidden sector was already removed above.
        foreach (var (tile, rock) in _rocks
                     .Where(r => RockRules.Footprint(r.Value.Size, r.Key).Any(t => Sectors.Of(t) == sector)).ToList())
            if (!RockRules.Footprint(rock.Size, tile).Any(t => _visibleSectors.Contains(Sectors.Of(t))))
                RemoveRock(tile);
        foreach (var tile in _crops.Keys.Where(t => Sectors.Of(t) == sector).ToList())
            _crops.Remove(tile);
        // Buildings stay but are flagged Remembered, so they draw from memory.
        foreach (var building in _buildings.Values)
            if (Sectors.Of(building.Tile) == sector) building.Remembered = true;
    }

    private void SetSectorOwners((int X, int Y) sector, int[] owners)
    {
        // Sector X counts map columns; with 40 columns, sector 2 spans columns 32 to 39, so owners
        // must hold 8 entries per row, row by row.
        var right = Math.Min(Map.Columns, (sector.X + 1) * SectorSize);
        var bottom = Math.Min(Map.Height, (sector.Y + 1) * SectorSize);
        var left = sector.X * SectorSize;
        var top = sector.Y * SectorSize;
        // The owners array must match the clipped box exactly, or the message is rejected.
        if (left >= Map.Columns || top >= Map.Height || owners.Length != (right - left) * (bottom - top))
            throw new ProtocolException($"Territory for sector {sector} doesn't fit the map.");
        var next = 0;
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
            {
                var owner = owners[next++];
                // -1 means unclaimed; anything below it or at PlayerCount and above is invalid.
                if (owner < -1 || owner >= PlayerCount)
                    throw new ProtocolException($"Unknown owner {owner}.");
                var tile = new HexCoord(x, y);
                // Tiles in the box but off a shaped map may only be sent as unclaimed.
                if (Map.Contains(tile)) _owner[Map.IndexOf(tile)] = (short)(owner + 1);
                else if (owner != -1)
                    throw new ProtocolException($"An owner for {tile}, off the map.");
            }
        // Sight is told the sector's land changed, then TerritoryVersion lets the renderer redraw
        // borders.
        Sight.LandChanged(sector);
        TerritoryVersion++;
    }

    private void ClearSectorOwners((int X, int Y) sector)
    {
        var right = Math.Min(Map.Columns, (sector.X + 1) * SectorSize);
        var bottom = Math.Min(Map.Height, (sector.Y + 1) * SectorSize);
        for (var y = sector.Y * SectorSize; y < bottom; y++)
        {
            // Each row is clipped to the columns that row really holds, from RowStart(y) for Width
            // tiles.
            var from = Math.Max(sector.X * SectorSize, Map.RowStart(y));
            var to = Math.Min(right, Map.RowStart(y) + Map.Width);
            // Clears to - from consecutive entries starting at the first tile's index.
            if (from < to) Array.Clear(_owner, Map.IndexOf(new HexCoord(from, y)), to - from);
        }
        Sight.LandChanged(sector);
        TerritoryVersion++;
    }

    private void ShowGround(int index, Terrain drawn)
    {
        // Drawing the same ground again changes nothing and bumps no version.
        if (Map.DrawnAt(index) == drawn) return;
        // Recorded before the draw changes, while HasCosmetic still names what it covers.
        if (Map.HasCosmetic(index) && !TerrainRules.Info(drawn).Cosmetic)
            _bared[Map.CoordOf(index)] = Tick;
        // Only cosmetic ground is stored as drawn; anything else is passed as null.
        Map.SetDrawnAt(index, TerrainRules.Info(drawn).Cosmetic ? drawn : null);
        _groundChanges.Add(Map.CoordOf(index));
        GroundVersion++;
    }

    // --- The ground we cleared, growing back --------------------------------

    /// <summary>Ticks from a clearing until the ground is grown again.</summary>
    public const int RegrowTicks = 96 * 35;

    /// <summary>0 cleared, 1 grown: what the renderer scales a drawn tile's growth by.</summary>
    public float GroundCover(HexCoord tile)
    {
        // Example: cleared at tick 1000, at tick 1840 the cover is 840 / 3360 = 0.25.
        if (_bared.Count == 0 || !_bared.TryGetValue(tile, out var since)) return 1;
        // From RegrowTicks on, the entry is dropped, so this read also shrinks _bared.
        if (Tick - since >= RegrowTicks) { _bared.Remove(tile); return 1; }
        return Math.Max(0, (Tick - since) / (float)RegrowTicks);
    }

    public bool Regrowing => _bared.Count > 0;

    /// <summary>What the server last drew at this index, including ground not yet shown.</summary>
    public Terrain ServerDrawnAt(int index)
        => _unseenGround.TryGetValue(index, out var behind) ? behind : Map.DrawnAt(index);

    /// <summary>Under a building's footprint that is no longer a site.</summary>
    public bool UnderBuilding(HexCoord tile) => Footprints().Settled.Contains(tile);

    /// <summary>
    /// Lists a building's on-map footprint tiles as ground changes, so the renderer redraws what
    /// lies under it.
    /// </summary>
    private void GroundUnder(ClientBuilding building)
    {
        // Expansions have no ground of their own to redraw.
        if (BuildingRules.IsExpansion(building.Type)) return;
        foreach (var tile in building.Footprint)
            if (Map.Contains(tile)) _groundChanges.Add(tile);
        GroundVersion++;
    }

    /// <summary>Adds (or replaces) a building, keeping the tile lookup in step.</summary>
    private ClientBuilding AddBuilding(ClientBuilding building)
    {
        // A replaced building's tile entry is dropped only if it still points at that old
        // building.
        if (_buildings.Remove(building.Id, out var replaced)
            && _buildingAtTile.GetValueOrDefault(replaced.Tile) == replaced)
            _buildingAtTile.Remove(replaced.Tile);

        _buildings[building.Id] = building;
        if (!BuildingRules.IsExpansion(building.Type)) _buildingAtTile[building.Tile] = building;
        // Both footprint caches depend on the set of buildings, so any addition clears them.
        _footprints = null;
        _covering = null;
        FootprintsVersion++;
        GroundUnder(building);
        return building;
    }

    /// <summary>Removes a building, keeping the tile lookup in step.</summary>
    private bool RemoveBuilding(int id)
    {
        // Unknown ids return false, so the caller bumps no version.
        if (!_buildings.Remove(id, out var building)) return false;
        _footprints = null;
        _covering = null;
        FootprintsVersion++;
        GroundUnder(building);
        if (_buildingAtTile.GetValueOrDefault(building.Tile) == building)
            _buildingAtTile.Remove(building.Tile);
        return true;
    }

    /// <summary>Applies the fields of a building event shared by placement, change and snapshot.</summary>
    private void SetStock(ClientBuilding building, in WireEvent e)
    {
        // A stage change alters which footprints count as settled, so the cache is cleared and the
        // ground redrawn.
        if (building.Stage != e.Stage)
        {
            building.Stage = e.Stage;
            _footprints = null;
            GroundUnder(building);
        }
        building.Progress = e.Progress;
        building.Priority = e.Priority;
        building.Demolishing = e.Demolishing;
        building.WaitingForTool = e.WaitingForTool;
        building.Stopped = e.Stopped;
        building.Expansions = e.Expansions;
        building.GuardsWanted = e.Guards;
        building.WorkCenter = e.WorkCenter;
        building.GarrisonTarget = MilitaryRules.Unpack(e.Garrison);
        building.Problem = e.Problem;
        // A missing level target is stored as -1.
        building.LevelTarget = e.LevelTarget ?? -1;
        building.RecruitRank = e.RecruitRank;
        (building.BoatOrders, building.BoatProgress) = DockRules.Unpack(e.Boats);
        building.Expedition = DockRules.ExpeditionOf(e.Boats);
        // Missing inputs become a zeroed array, one slot per good.
        building.Inputs = e.Inputs ?? new int[Goods.Count];
        building.Output = e.Output;
    }

    /// <summary>A tile's rock pile left: its rock, and the ground it stood on.</summary>
    private void RemoveRock(HexCoord tile)
    {
        // The footprint is recomputed from the stored size, so the same tiles are freed that were
        // marked.
        if (!_rocks.Remove(tile, out var rock)) return;
        foreach (var under in RockRules.Footprint(rock.Size, tile)) _rockGround.Remove(under);
    }

    /// <summary>
    /// Every event aimed at a settler the client does not hold is treated as a protocol error.
    /// </summary>
    private ClientSettler Settler(int id) =>
        _settlers.TryGetValue(id, out var settler)
            ? settler
            : throw new ProtocolException($"Event for unknown settler {id}.");

    private ClientBuilding Building(int id) =>
        _buildings.TryGetValue(id, out var building)
            ? building
            : throw new ProtocolException($"Event for unknown building {id}.");

    /// <summary>
    /// The alarm's tick, player, building and tile as carried by an EnemySighted event.
    /// </summary>
    public readonly record struct Alarm(int Tick, int Player, int Building, HexCoord Tile);
    public readonly record struct Heard(Happening What, HexCoord Tile, int Tick, int Player, SettlerKind Kind);
    public readonly record struct Shot(int Shooter, HexCoord At, bool Volley, int Tick);
    public readonly record struct Death(ClientSettler Settler, int Tick);

    /// <summary>
    /// Kinds of happenings passed to Hear, each marking one kind of event the player can hear.
    /// </summary>
    public enum Happening
    {
        Placed,
        Finished,
        Captured,
        Hit,
        Shot,
        Died,
        TreeFelled,
        Spell,
        Burning,
        Carted,
        Alarm,
        Won,
        Lost,
    }
}
