/*
 * Holds the world's state and builds it, then offers the commands that set players up and place
 * things for tests and scenarios. The constructor sizes every per-tile array to the map's tile
 * count and every per-player table to the player count, and creates one spatial index per player,
 * or per player and good. Buildings and settlers are addressed by id through the shared _buildings
 * list and _settlers array. Faction, match rules and teams are set before play, and changing the
 * match or the teams recomputes every relation. SetUpStart places a start and relies on the build
 * checks, spawning and supplier updates defined beside it.
 */
namespace Settlings.Sim;

using System.Runtime.InteropServices;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim.Pathfinding;

/// <summary>
/// The world's state and its players, the stock, and the commands that place buildings, goods,
/// carriers, boats and rocks.
/// </summary>
public sealed partial class World
{
    private readonly HexMap _map;
    private readonly Pathfinder _pathfinder;
    private readonly WaterRegions _water;
    private readonly Regions _regions;
    private readonly Obstacles _obstacles;
    private readonly int[] _gradedFor;
    private int _levelling;
    /// <summary>
    /// Random draws for the world's own rules; _wildRandom below is a second generator built from
    /// the same seed with another second argument.
    /// </summary>
    private Pcg32 _random;
    /// <summary>
    /// Tick a tree is grown by, per tile index; 0 means no tree stands there.
    /// </summary>
    private readonly int[] _treeMatureTick;
    /// <summary>
    /// Stone left in a rock, kept at the rock's anchor tile index, so any value above 255 can't be
    /// stored.
    /// </summary>
    private readonly byte[] _stone;
    private readonly byte[] _rockInitial;
    private readonly RockSize[] _rockSize;
    /// <summary>
    /// For each covered tile, the rock's anchor index plus one, so 0 means no rock and the rock
    /// anchored at index 0 still reads as 1.
    /// </summary>
    private readonly int[] _rockAt;
    private readonly int[] _cropRipeTick;
    /// <summary>
    /// Fish taken from a water tile and the tick of that taking; FishAt counts one fish grown back
    /// per 1680 ticks since then, so 3 taken with 3360 ticks gone leaves the map's fish less 1.
    /// </summary>
    private readonly byte[] _fishTaken;
    private readonly int[] _fishTakenTick;
    /// <summary>
    /// Resource of a deposit stored as its byte value, with its amount in _depositAmount at the
    /// same tile index.
    /// </summary>
    private readonly byte[] _deposit;
    private readonly byte[] _depositAmount;
    /// <summary>
    /// One dictionary per player, keyed by tile index; Markers sorts by that key so the order
    /// doesn't depend on insertion.
    /// </summary>
    private readonly Dictionary<int, (Resource Resource, int Amount)>[] _markers;
    /// <summary>
    /// One slot per player and ordered workshop, playerCount times
    /// ProductionRules.OrderedWorkshops.Count in all; change ticks start at -1.
    /// </summary>
    private readonly List<Good>[] _orders;
    private readonly bool[] _ordersAuto;
    private readonly int[] _ordersChangedTick;
    /// <summary>
    /// Null in a sandbox world, together with _land, and everything reading them has to allow for
    /// that, as OwnerOf does with its -1.
    /// </summary>
    private readonly Territory? _territory;
    private readonly LandRegions? _land;
    private bool _landChanged;
    /// <summary>
    /// Count of land grants so far, turned into claim ids counting up from int.MinValue.
    /// </summary>
    private int _grants;
    /// <summary>
    /// One tick per 16 by 16 block of the map, rounded up on both axes: a 40 by 30 map gives 3
    /// times 2, so 6 entries, all starting at -1.
    /// </summary>
    private readonly int[] _territoryEventTick;
    private readonly Func<int, bool> _hasBuilding;
    private readonly bool[] _reserved;
    private int _calling;
    /// <summary>
    /// Reads _settlers and _calling when called, not when built, so it keeps seeing the current
    /// array after it's replaced by a larger one.
    /// </summary>
    private readonly Func<int, bool> _notOrderedOutOfCalling;
    private readonly int[] _buildingAt;
    private readonly int[] _walkerAt;
    private readonly int[] _standing;
    private readonly int[] _footprintAt;
    private readonly int[] _regrowAt;
    private readonly ushort[] _wearSteps;
    private readonly int[] _lastWalked;
    private readonly bool[] _bodyAt;
    private readonly int[] _pathUse;
    private int _settlerCount;
    private readonly SpatialIndex[] _idleCarriers;
    /// <summary>
    /// Three indexes per player, allocated as playerCount times 3.
    /// </summary>
    private readonly SpatialIndex[] _freeSoldiers;
    private readonly SpatialIndex[] _soldiersAt;
    private readonly SpatialIndex[] _caravansAt;
    /// <summary>
    /// Starts for each player at MilitaryRules.StrengthAbroad(0, 0, 0, 0), the value for nothing
    /// abroad.
    /// </summary>
    private readonly int[] _strengthAbroad;
    /// <summary>
    /// Four counters per player, allocated as playerCount times 4.
    /// </summary>
    private readonly int[] _strengthTally;
    private readonly Faction[] _factions;
    private readonly bool[] _edges;
    /// <summary>
    /// Team per player; -1 until SetTeams is called.
    /// </summary>
    private readonly int[] _teams;
    /// <summary>
    /// Relations as a square table: what player a holds toward player b sits at a * PlayerCount +
    /// b.
    /// </summary>
    private readonly Relation[] _relations;
    private MatchRules _match;
    private readonly PlayerStatus[] _status;
    private readonly int[] _progress;
    private readonly int[] _mana;
    private readonly int[] _scoutReady;
    private readonly int[] _spellCasts;
    /// <summary>
    /// Goods produced, at player * Rules.GoodCount + good, the layout Produced reads.
    /// </summary>
    private readonly int[] _producedBy;
    /// <summary>
    /// One index per player and good, allocated as playerCount times Rules.GoodCount like
    /// _producedBy.
    /// </summary>
    private readonly SpatialIndex[] _suppliers;
    private readonly SpatialIndex[] _surplus;
    private int _surveyStamp;
    private Func<int, bool>? _isWarship;

    private const int DoorReach = 4;
    private const int ImportCap = 4;
    public const int CargoLoad = 8;
    private const int FerryCapacity = 12;
    private const int AboardTicks = 1 << 28;

    private int _nextAgreementId;
    private readonly SpatialIndex[] _boatsAt;
    private Pcg32 _wildRandom;
    private readonly Queue<(int Tick, int Index)> _regrowing = new();
    private readonly List<int> _wearing = new();
    private readonly List<Building> _buildings = new();
    private readonly List<Building> _sites = new();
    private readonly List<Building> _consumers = new();
    private readonly List<Building> _docks = new();
    private readonly List<Building> _storages = new();
    private readonly List<Building> _unstaffed = new();
    private readonly List<Building> _demolishing = new();
    /// <summary>
    /// Starts with room for 64 settlers; ids run from 0 up to _settlerCount.
    /// </summary>
    private Settler[] _settlers = new Settler[64];
    private readonly List<Building> _military = new();
    private readonly List<Notice> _notices = new();
    private readonly List<Proposal> _proposals = new();
    /// <summary>
    /// -1 until diplomacy first changes.
    /// </summary>
    private int _diplomacyChangedTick = -1;
    private readonly List<(int Player, Spell Kind, HexCoord Centre, int EndTick)> _effects = new();
    private readonly List<CommandResult> _commandResults = new();
    private readonly List<WorldEvent> _events = new();
    private readonly List<HexDirection> _eventPaths = new();

    public SimStats Stats { get; } = new();

    public int Winner { get; private set; } = -1;

    private readonly HashSet<int> _surveySkipped = new();
    private readonly Queue<int> _surveyQueue = new();
    private int[] _surveySeen = Array.Empty<int>();
    private readonly HashSet<int> _stakeSkipped = new();
    private readonly HashSet<int> _stakeTaken = new();
    private readonly SortedDictionary<(int Player, Good Good), int> _beachImports = new();
    private readonly Dictionary<(int, int), HexCoord> _landings = new();
    private readonly SortedDictionary<int, List<int>> _aboard = new();
    private readonly SortedDictionary<int, (int Player, int Home, HexCoord Shore, int[] Cargo)> _expeditionsAfloat = new();
    private readonly List<Agreement> _agreements = new();
    private readonly List<Agreement> _byDue = new();
    private int[] _agreementsChangedTick = Array.Empty<int>();
    private readonly List<int> _warships = new();
    private readonly List<Herd> _herds = new();

    /// <summary>A world on <paramref name="map"/> for <paramref name="playerCount"/> players; a sandbox world keeps no territory.</summary>
    public World(HexMap map, ulong seed, int playerCount = 1, bool sandbox = false)
    {
        // A world needs at least one player; zero or fewer throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(playerCount);

        _map = map;
        PlayerCount = playerCount;
        Sandbox = sandbox;
        // Obstacles come first because Regions is built on them.
        _obstacles = new Obstacles(map);
        _regions = new Regions(map, _obstacles);
        _random = new Pcg32(seed, 54);
        _wildRandom = new Pcg32(seed, 31);

        _treeMatureTick = new int[map.TileCount];
        _stone = new byte[map.TileCount];
        _rockInitial = new byte[map.TileCount];
        _rockSize = new RockSize[map.TileCount];
        _rockAt = new int[map.TileCount];
        _cropRipeTick = new int[map.TileCount];
        _fishTaken = new byte[map.TileCount];
        _fishTakenTick = new int[map.TileCount];
        _deposit = new byte[map.TileCount];
        _depositAmount = new byte[map.TileCount];

        // Each player gets an empty marker dictionary of its own, so Markers never meets a null
        // entry.
        _markers = new Dictionary<int, (Resource Resource, int Amount)>[playerCount];
        for (var player = 0; player < playerCount; player++) _markers[player] = new();

        var orderSlots = playerCount * ProductionRules.OrderedWorkshops.Count;
        _orders = new List<Good>[orderSlots];
        _ordersAuto = new bool[orderSlots];
        _ordersChangedTick = new int[orderSlots];
        // Every order slot starts with an empty list and a change tick of -1.
        for (var slot = 0; slot < orderSlots; slot++)
        {
            _orders[slot] = new List<Good>();
            _ordersChangedTick[slot] = -1;
        }

        _reserved = new bool[map.TileCount];
        _notOrderedOutOfCalling = id => _settlers[id].LeftTower != _calling;
        _buildingAt = new int[map.TileCount];
        _standing = new int[map.TileCount];
        _gradedFor = new int[map.TileCount];
        _walkerAt = new int[map.TileCount];
        _footprintAt = new int[map.TileCount];
        _regrowAt = new int[map.TileCount];
        _wearSteps = new ushort[map.TileCount];
        _lastWalked = new int[map.TileCount];
        _bodyAt = new bool[map.TileCount];
        _pathUse = new int[map.TileCount];

        // Only a non-sandbox world gets territory and land regions; both stay null otherwise.
        if (!sandbox)
        {
            _territory = new Territory(map);
            _land = new LandRegions(map, _territory, _obstacles);
        }

        // The pathfinder takes territory and land, so it comes after them and gets nulls in a
        // sandbox.
        _pathfinder = new Pathfinder(map, _regions, _territory, _land, _obstacles);
        _water = new WaterRegions(map);
        _territoryEventTick = new int[(map.Columns + 15) / 16 * ((map.Height + 15) / 16)];
        Array.Fill(_territoryEventTick, -1);
        // A tile has a building when _buildingAt holds anything but 0; territory claims take this
        // test.
        _hasBuilding = index => _buildingAt[index] != 0;

        _idleCarriers = new SpatialIndex[playerCount];
        _freeSoldiers = new SpatialIndex[playerCount * 3];
        _soldiersAt = new SpatialIndex[playerCount];
        _caravansAt = new SpatialIndex[playerCount];
        _boatsAt = new SpatialIndex[playerCount];
        _strengthAbroad = new int[playerCount];
        _strengthTally = new int[playerCount * 4];
        _status = new PlayerStatus[playerCount];
        _factions = new Faction[playerCount];
        _edges = new bool[playerCount];
        _teams = new int[playerCount];
        Array.Fill(_teams, -1);
        _relations = new Relation[playerCount * playerCount];
        _progress = new int[playerCount];
        _mana = new int[playerCount];
        _scoutReady = new int[playerCount];
        _spellCasts = new int[playerCount * SpellRules.Count];
        _producedBy = new int[playerCount * Rules.GoodCount];

        for (var player = 0; player < playerCount; player++)
        {
            // Soldiers, caravans and boats each get one spatial index per player, all sized to the
            // map's columns and height.
            _soldiersAt[player] = new SpatialIndex(map.Columns, map.Height);
            _caravansAt[player] = new SpatialIndex(map.Columns, map.Height);
            _boatsAt[player] = new SpatialIndex(map.Columns, map.Height);
            _strengthAbroad[player] = MilitaryRules.StrengthAbroad(0, 0, 0, 0);
        }

        _suppliers = new SpatialIndex[playerCount * Rules.GoodCount];
        _surplus = new SpatialIndex[playerCount * Rules.GoodCount];
        for (var i = 0; i < _idleCarriers.Length; i++) _idleCarriers[i] = new SpatialIndex(map.Columns, map.Height);
        for (var i = 0; i < _freeSoldiers.Length; i++) _freeSoldiers[i] = new SpatialIndex(map.Columns, map.Height);
        for (var i = 0; i < _suppliers.Length; i++)
        {
            _suppliers[i] = new SpatialIndex(map.Columns, map.Height);
            _surplus[i] = new SpatialIndex(map.Columns, map.Height);
        }

        // Comes last since it reads _teams, filled with -1 above, and the default match rules.
        ResetRelations();
    }

    public HexMap Map => _map;

    /// <summary>A sandbox world keeps no territory.</summary>
    public bool Sandbox { get; }

    public Territory? Territory => _territory;

    /// <summary>The player owning <paramref name="tile"/>; <c>-1</c> if nobody does or there's no territory.</summary>
    public int OwnerOf(HexCoord tile) => _territory?.OwnerOf(tile) ?? -1;

    public int PlayerCount { get; }

    public IReadOnlyList<CommandResult> CommandResults => _commandResults;

    public int Tick { get; private set; }

    public IReadOnlyList<WorldEvent> TickEvents => _events;

    public IReadOnlyList<Building> Buildings => _buildings;

    /// <summary>The steps of a walk event's path.</summary>
    public ReadOnlySpan<HexDirection> EventPath(in WorldEvent walk) =>
        CollectionsMarshal.AsSpan(_eventPaths).Slice(walk.PathStart, walk.PathLength);

    public int SettlerCount => _settlerCount;

    /// <summary>A copy of settler <paramref name="id"/>, below <see cref="SettlerCount"/>.</summary>
    public Settler GetSettler(int id) => _settlers[id];

    // --- Players ---

    /// <summary>Places a finished <paramref name="type"/> for the player at <paramref name="tile"/>. False if the player is unknown or the site won't take it.</summary>
    public bool TryPlaceBuilding(int player, BuildingType type, HexCoord tile, out int buildingId, int turn = 0)
    {
        buildingId = -1;
        // The player is checked before the site, and the site is checked for the player's own
        // faction and the given turn.
        if (CheckPlayer(player) != CommandOutcome.Accepted || CheckBuildSite(tile, type, _factions[player], turn) != CommandOutcome.Accepted)
            return false;

        // Only an accepted player and site reach here, so the building is placed finished.
        buildingId = PlaceFinished(player, type, tile, turn);
        return true;
    }

    public Faction FactionOf(int player) => _factions[player];

    /// <summary>Sets the player's faction; only before the player has any building.</summary>
    public void SetFaction(int player, Faction faction)
    {
        // Undefined enum values are rejected before the building check.
        if (!Enum.IsDefined(faction)) throw new ArgumentOutOfRangeException(nameof(faction), faction, "Unknown faction.");
        // Any building in the list counts, removed or not, because the test looks only at Player.
        if (_buildings.Any(b => b.Player == player))
            throw new InvalidOperationException("Set a player's faction before it builds anything.");
        _factions[player] = faction;
    }

    public bool HasEdge(int player) => _edges[player];

    public void SetEdge(int player, bool edge) => _edges[player] = edge;

    public MatchRules Match => _match;

    /// <summary>Sets the match rules and resets every relation to their start.</summary>
    public void SetMatch(MatchRules match)
    {
        if (!match.IsValid) throw new ArgumentException($"Invalid match rules {match}.", nameof(match));
        _match = match;
        // Relations set one by one before this point are overwritten with the starting ones for
        // the new mode.
        ResetRelations();
    }

    public int TeamOf(int player) => _teams[player];

    /// <summary>Sets every player's team, one per player, and resets every relation to their start.</summary>
    public void SetTeams(IReadOnlyList<int> teams)
    {
        if (teams.Count != PlayerCount)
            throw new ArgumentException($"{teams.Count} teams for {PlayerCount} players.", nameof(teams));

        // Teams are copied in player order, so teams[0] is player 0's team.
        for (var player = 0; player < PlayerCount; player++) _teams[player] = teams[player];
        ResetRelations();
    }

    private void ResetRelations()
    {
        // A player is always in alliance with itself; every other pair starts from DiplomacyRules
        // for their two teams and the match mode.
        for (var a = 0; a < PlayerCount; a++)
            for (var b = 0; b < PlayerCount; b++)
                _relations[a * PlayerCount + b] = a == b ? Relation.Alliance : DiplomacyRules.Starting(_teams[a], _teams[b], _match.Mode);
    }

    public PlayerStatus Status(int player) => _status[player];

    public bool IsOver { get; private set; }

    /// <summary>How much of <paramref name="good"/> the player has produced.</summary>
    public int Produced(int player, Good good) => _producedBy[player * Rules.GoodCount + (byte)good];

    /// <summary>Claims land of <paramref name="radius"/> around <paramref name="center"/> for the player; nothing in a sandbox.</summary>
    public void GrantLand(int player, HexCoord center, int radius)
    {
        if (_territory is null) return;
        // Each grant takes a fresh id, int.MinValue for the first and int.MinValue + 1 for the
        // next, before the territory changes are applied.
        _territory.AddClaim(int.MinValue + _grants++, player, center, radius, _hasBuilding);
        ApplyTerritoryChanges();
    }

    /// <summary>
    /// Sets up the player's start at <paramref name="tile"/>: the tower with its garrison, soldiers,
    /// the starting goods in piles nearby, carriers and the other starting settlers. Returns the
    /// tower's id.
    /// </summary>
    public int SetUpStart(int player, HexCoord tile)
    {
        // Goes through the ordinary placement checks, and the exception message carries the
        // outcome of the site check.
        if (!TryPlaceBuilding(player, BuildingType.Castle, tile, out var towerId))
            throw new InvalidOperationException($"Can't place player {player}'s starting tower at {tile}: {CheckBuildSite(tile, BuildingType.Castle, _factions[player], 0)}.");

        var tower = _buildings[towerId];
        // The first swordsmen soldiers spawned are swordsmen and the rest bowmen: a garrison of 2
        // and 1 gives i = 0 and 1 as swordsmen and i = 2 as a bowman.
        var (swordsmen, bowmen) = MilitaryRules.Garrison(BuildingType.Castle);
        for (var i = 0; i < swordsmen + bowmen; i++)
        {
            var soldier = Spawn(i < swordsmen ? SettlerKind.Swordsman : SettlerKind.Bowman, player, tile, -1, 1);
            EnterGarrison(soldier, ref _settlers[soldier], tower);
        }

        // One enumerator of free formation spots is shared by free soldiers, carriers and other
        // settlers in that order; once it runs out, NextSpot hands back the tower tile itself.
        using var standing = FormationSpots(tile).Where(spot => spot != tile && _map.IsPassable(spot)).GetEnumerator();
        HexCoord NextSpot() => standing.MoveNext() ? standing.Current : tile;

        for (var i = 0; i < Rules.StartingFreeSwordsmen; i++) SpawnSoldier(player, SettlerKind.Swordsman, 1, NextSpot());
        for (var i = 0; i < Rules.StartingFreeBowmen; i++) SpawnSoldier(player, SettlerKind.Bowman, 1, NextSpot());

        using var piles = PileSpots(tile).GetEnumerator();
        // Each good's count is split into piles of Rules.StartingPileSize: 10 of a good with a
        // pile size of 4 gives piles of 4, 4 and 2.
        foreach (var (good, count) in Rules.StartingStock.Concat(FactionRules.ExtraStartingStock(_factions[player])))
        {
            for (var left = count; left > 0; left -= Rules.StartingPileSize)
            {
                // Running out of pile spots throws rather than leaving a start with part of its
                // goods.
                if (!piles.MoveNext())
                    throw new InvalidOperationException($"No room for player {player}'s starting goods around {tile}.");

                var pile = AddBuilding(player, BuildingType.Pile, piles.Current, BuildingStage.Finished, 0);
                for (var i = 0; i < Math.Min(left, Rules.StartingPileSize); i++) pile.AddInput(good);
                // Each filled pile is registered as a supplier so carriers can find its goods.
                UpdateSupplier(pile);
            }
        }

        for (var i = 0; i < Rules.StartingCarriers; i++) SpawnCarrier(player, NextSpot());
        for (var i = 0; i < Rules.StartingBuilders; i++) Spawn(SettlerKind.Builder, player, NextSpot(), -1, 0);
        for (var i = 0; i < Rules.StartingDiggers; i++) Spawn(SettlerKind.Digger, player, NextSpot(), -1, 0);
        for (var i = 0; i < Rules.StartingGeologists; i++) Spawn(SettlerKind.Geologist, player, NextSpot(), -1, 0);
        return towerId;
    }

    /// <summary>Tiles a pile can go on, ring by ring out from the starting pile yard near <paramref name="center"/>.</summary>
    private IEnumerable<HexCoord> PileSpots(HexCoord center)
    {
        var yard = center + Rules.StartingPileYard;
        // Each ring scans the square from -ring to ring and keeps only tiles at exactly that hex
        // distance, so a tile comes once, in its own ring, out to ring 10.
        for (var ring = 0; ring <= 10; ring++)
            for (var dy = -ring; dy <= ring; dy++)
                for (var dx = -ring; dx <= ring; dx++)
                {
                    var tile = yard + new HexCoord(dx, dy);
                    // The check uses the default faction and turn 0 and runs lazily, so each tile
                    // is tested only when SetUpStart asks for the next pile.
                    if (HexCoord.Distance(yard, tile) == ring && CheckBuildSite(tile, BuildingType.Pile, default, 0) == CommandOutcome.Accepted)
                        yield return tile;
                }
    }

    // --- The piles ---

    /// <summary>The player's stock of <paramref name="good"/>.</summary>
    public int Stock(int player, Good good) => StockOf(player, good);

    /// <summary>Puts <paramref name="count"/> of <paramref name="good"/> into the player's first standing storage -- test support.</summary>
    public void AddStock(int player, Good good, int count) => AddGoods(_buildings.First(b => b.Player == player && !b.Removed && b.IsStorage).Id, good, count);

    /// <summary>Spawns an idle carrier at <paramref name="tile"/>, which must be passable -- for scenarios, and as the starting carriers.</summary>
    public int SpawnCarrier(int player, HexCoord tile)
    {
        if (CheckPlayer(player) != CommandOutcome.Accepted) throw new ArgumentOutOfRangeException(nameof(player), player, "Unknown player.");
        if (!_map.IsPassable(tile)) throw new ArgumentOutOfRangeException(nameof(tile), tile, "Carriers must spawn on passable ground.");

        var carrier = Spawn(SettlerKind.Carrier, player, tile, -1, 0);
        // The carrier counts as idle from the start, so it can be given jobs at once.
        _idleCarriers[player].Add(carrier, tile);
        // If it can't step out now, it's woken to try again next tick.
        if (!StepOut(carrier, ref _settlers[carrier])) _settlers[carrier].WakeTick = Tick + 1;
        return carrier;
    }

    /// <summary>
    /// Spawns a boat of <paramref name="kind"/> afloat at <paramref name="tile"/>: test and
    /// scenario support. The boat waits until it's given an order.
    /// </summary>
    public int SpawnBoat(int player, SettlerKind kind, HexCoord tile)
    {
        if (CheckPlayer(player) != CommandOutcome.Accepted) throw new ArgumentOutOfRangeException(nameof(player), player, "Unknown player.");
        if (!Boats.IsBoat(kind)) throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a boat.");
        if (!_map.Contains(tile) || !WalkTiming.Sailable(_map[tile]))
            throw new ArgumentOutOfRangeException(nameof(tile), tile, "Boats must be afloat.");

        var boat = Spawn(kind, player, tile, -1, 0);
        ref var settler = ref _settlers[boat];
        settler.State = SettlerState.Idle;
        settler.Task = SettlerTask.None;
        settler.WakeTick = int.MaxValue;                // Sleeping until given an order.
        // Afloat runs after the boat is set idle and asleep.
        Afloat(boat, ref settler);
        return boat;
    }

    /// <summary>
    /// Sends a boat sailing for <paramref name="goal"/> -- test and scenario support. False if the
    /// boat's dead, doesn't exist, isn't a boat, or there's no water route to the goal.
    /// </summary>
    public bool Sail(int id, HexCoord goal)
    {
        // The unsigned compare turns a negative id into a large number, so -1 fails the same test
        // as an id at or past SettlerCount.
        if ((uint)id >= (uint)_settlerCount) return false;
        ref var settler = ref _settlers[id];
        // Boats only take goals on water connected to where they are.
        if (settler.Dead || !Boats.IsBoat(settler.Kind) || !_water.Connected(settler.Tile, goal))
            return false;

        // Busy right now? Keep the order pending -- the boat sails once it's done.
        if (settler.State == SettlerState.Working)
        {
            settler.HasPendingWalk = true;
            settler.PendingGoal = goal;
            settler.PendingTask = SettlerTask.Sail;
            return true;
        }

        // An idle boat starts walking now with the Sail task; this returns whatever TryStartWalk
        // returns.
        return TryStartWalk(id, ref settler, goal, SettlerTask.Sail, 0);
    }

    /// <summary>Puts <paramref name="count"/> more of <paramref name="good"/> into a placed building's bin — test support; a runtime delivery into a building's bin.</summary>
    public void SupplyInput(int buildingId, Good good, int count)
    {
        var building = _buildings[buildingId];
        // Sites and storages are refused, which leaves finished workplaces.
        if (building.IsSite || building.IsStorage)
            throw new InvalidOperationException($"Building {buildingId} isn't a finished workplace.");

        for (var i = 0; i < count; i++) building.AddInput(good);
        MarkChanged(building);
    }

    /// <summary>Puts <paramref name="count"/> more of <paramref name="good"/> into a finished storage and updates it as a supplier.</summary>
    public void AddGoods(int storageId, Good good, int count)
    {
        var building = _buildings[storageId];
        if (!building.IsStorage)
            throw new InvalidOperationException($"Building {storageId} is not a finished storage.");

        // Unlike SupplyInput, the storage is also updated as a supplier so its new goods can be
        // found.
        for (var i = 0; i < count; i++) building.AddInput(good);
        MarkChanged(building);
        UpdateSupplier(building);
    }

    /// <summary>Places a rock of <paramref name="size"/> holding <paramref name="stone"/> (1..255) anchored at <paramref name="tile"/>: test/scenario support. False if any hex of its <see cref="RockRules.Footprint"/> is off the map, impassable, or already taken by a building, tree, rock or field.</summary>
    public bool TryPlaceRock(HexCoord tile, int stone, RockSize size = RockSize.Large)
    {
        // Stone is stored in bytes, hence the range 1 to 255.
        ArgumentOutOfRangeException.ThrowIfLessThan(stone, 1, nameof(stone));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(stone, byte.MaxValue, nameof(stone));

        // Every footprint hex is checked before any is written, so a refused rock leaves no
        // partial footprint behind.
        foreach (var hex in RockRules.Footprint(size, tile))
        {
            if (!_map.Contains(hex) || !_map.IsPassable(hex)) return false;
            var index = _map.IndexOf(hex);
            if (_footprintAt[index] != 0 || _treeMatureTick[index] != 0 || _rockAt[index] != 0 || _cropRipeTick[index] != 0) return false;
        }

        // The id is the anchor index plus one, so 0 stays free to mean no rock, and the stone,
        // start amount and size are kept at the anchor's own index.
        var id = _map.IndexOf(tile) + 1;
        foreach (var hex in RockRules.Footprint(size, tile)) _rockAt[_map.IndexOf(hex)] = id;
        _stone[id - 1] = (byte)stone;
        _rockInitial[id - 1] = (byte)stone;
        _rockSize[id - 1] = size;
        // An event is emitted for the new rock with its stone amount.
        EmitRockChanged(tile, stone);
        return true;
    }

    /// <summary>Whether <paramref name="tile"/> is covered by a rock.</summary>
    public bool IsRockGround(HexCoord tile) => _map.Contains(tile) && _rockAt[_map.IndexOf(tile)] != 0;
}
