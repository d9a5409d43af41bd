using System.Collections.Immutable;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core.Bots;

/// <summary>
/// Plans production chains around the start tile and issues their build
/// orders through the command path. Orders that are refused are retried at
/// nearby tiles; orders that wait for territory stay in the queue for a while.
/// </summary>
public sealed class ChainBot : IBot
{
    private const int CellSize = 28;
    private const int RingDistance = 30;
    private const int ChainSpacing = 26;
    private const int MaxAttempts = 19;
    private const int BlockedRetryTicks = 28;
    private const int SearchRadius = 24;
    private const int TowerReach = 18;
    private const int TerritoryRetryTicks = 70;
    private const int MaxTerritoryWaits = 120;

    private readonly GameClient _client;
    private readonly int _chains;
    private readonly int _carriersPerChain;
    private readonly int _commandsPerUpdate;
    private readonly bool _towers;
    private readonly bool _food;
    private readonly int? _attackAfter;
    private int _nextAttackTick;
    private const int AttackRepeatTicks = 420;
    private bool _planned;
    private bool _sawmillFirst;

    /// <summary>Chain index -> the tile its woodcutter was sent to, so the
    /// forester can be placed beside it.</summary>
    private readonly Dictionary<int, HexCoord> _woodcutterTiles = new();

    private static readonly HexCoord ForesterOffset = new(7, 0);
    private static readonly HexCoord[] RetryOffsets = BuildRetryOffsets();

    private readonly Queue<Order> _queue = new();
    private readonly Dictionary<uint, Order> _inFlight = new();

    /// <summary>Buildings sent but not yet seen standing, by command sequence,
    /// so later searches keep their footprints free.</summary>
    private readonly Dictionary<uint, (BuildingType Type, HexCoord Tile)> _pending = new();

    private static readonly HexCoord SawmillOffset = new(11, 0);
    private static readonly HexCoord WoodcutterOffset = new(1, 8);

    /// <summary>
    /// One queued command: a building to place, carriers to spawn or a survey,
    /// together with its retry state.
    /// </summary>
    private sealed record Order(
        BuildingType? BuildingType, HexCoord Tile,
        int Count = 0, int Attempt = 0, int NotBeforeTick = 0, int TerritoryWaits = 0,
        bool Survey = false, bool NearTrees = false, int ForChain = -1, HexCoord Planned = default,
        ImmutableHashSet<HexCoord>? Refused = null);

    public ChainBot(
        GameClient client, int chains = 1, int carriersPerChain = 4,
        int commandsPerUpdate = 20, bool towers = true, bool food = false, int? attackAfterTicks = null)
    {
        _towers = towers;
        _food = food;
        _attackAfter = attackAfterTicks;
        _client = client;
        _chains = chains;
        _carriersPerChain = carriersPerChain;
        _commandsPerUpdate = commandsPerUpdate;
        _client.CommandResolved += OnResolved;
        _client.CommandsLost += OnLost;
    }

    public int Accepted { get; private set; }
    public int GaveUp => GaveUpOn.Count;
    public List<string> GaveUpOn { get; } = new();
    public bool Done => _planned && _queue.Count == 0 && _inFlight.Count == 0;

    public void Update()
    {
        var world = _client.World;
        if (world is null || world.IsSpectator) return;

        // The spawn arrives a frame or two after the scenario starts, and only
        // then is any building of ours to be seen.
        if (!_planned)
        {
            // Outside a sandbox, planning waits until at least one building of ours exists.
            // Without that, StartTile and territory would not yet reflect the spawn.
            if (!world.Sandbox && !world.Buildings.Values.Any(b => b.Player == world.PlayerId))
                return;
            Plan(world, world.StartTile, world.Map, world.Sandbox);
            _planned = true;
        }

        // After the first attack, repeats are spaced AttackRepeatTicks apart.
        if (_attackAfter is { } after && world.Tick >= after && world.Tick >= _nextAttackTick)
        {
            _nextAttackTick = world.Tick + AttackRepeatTicks;
            Attack(world);
        }

        // A resolved build whose tile now holds a building no longer needs its
        // ground kept free.
        foreach (var (seq, (_, tile)) in _pending.ToList())
            if (!_inFlight.ContainsKey(seq) && world.BuildingAt(tile) is not null)
                _pending.Remove(seq);

        var sent = 0;
        var remaining = _queue.Count;
        // The remaining counter caps the pass at one visit per order present when it began, so
        // orders re-queued during this pass are not dequeued again until the next update.
        while (remaining-- > 0 && sent < _commandsPerUpdate && _queue.TryDequeue(out var order))
        {
            if (order.NotBeforeTick > world.Tick)
            {
                // An order still in its wait period goes to the back unchanged and does not count
                // as sent.
                _queue.Enqueue(order);
                continue;
            }
            sent++;
            // Attempt stays below MaxAttempts because OnResolved only re-queues while Attempt + 1
            // < MaxAttempts, so this index cannot run past RetryOffsets.
            var tile = order.Tile + RetryOffsets[order.Attempt];
            if (order.BuildingType is { } type)
            {
                // Planned defaults to the first target tile, so every retry searches around the
                // original plan rather than around the last tile tried, and the search does not
                // wander.
                var planned = order.Planned == default ? order.Tile : order.Planned;
                var refused = order.Refused ?? ImmutableHashSet<HexCoord>.Empty;
                HexCoord? free =
                    order.NearTrees ? BestWoodcutterTile(world, planned, refused)
                    : order.ForChain >= 0 && _woodcutterTiles.TryGetValue(order.ForChain, out var wood) ? ForesterTile(world, wood, refused)
                    : null;
                free ??= NearestFit(world, type, planned, refused);
                // No free tile yet: wait for the territory to grow rather than
                // spread across the map.
                if (free is null && order.TerritoryWaits < MaxTerritoryWaits && !world.Sandbox)
                {
                    // A territory wait does not count against the per-update command budget, so a
                    // long queue of waiting orders cannot starve the ones that can be sent now.
                    sent--;
                    _queue.Enqueue(order with { TerritoryWaits = order.TerritoryWaits + 1, NotBeforeTick = world.Tick + TerritoryRetryTicks });
                    continue;
                }
                // After MaxTerritoryWaits the search widens to radius 48 before falling back to a
                // fixed retry offset. In a sandbox it goes straight to the offset.
                free ??= !world.Sandbox ? NearestFit(world, type, planned, refused, radius: 48) : null;
                tile = free ?? planned + RetryOffsets[order.Attempt];
                order = order with { Planned = planned, Tile = tile };
                // Records the woodcutter's actual tile before sending, so the forester order for
                // the same chain, queued after it, is placed beside where the woodcutter went.
                if (order.NearTrees) _woodcutterTiles[order.ForChain] = tile;
            }
            // A survey targets its own tile unshifted, so only that tile is checked against the
            // map.
            if (!world.Map.Contains(order.Survey ? order.Tile : tile))
            {
                GaveUpOn.Add($"{order.BuildingType?.ToString() ?? (order.Survey ? "survey" : "carriers")} at {tile}: off the map");
                continue;
            }
            var result = order.Survey ? _client.Survey(order.Tile)
                : order.BuildingType is { } chosen ? _client.PlaceBuilding(chosen, tile, 0)
                : _client.SpawnCarriers(tile, order.Count);
            // The order is kept by sequence so OnResolved and OnLost can find it. Building orders
            // also reserve their footprint in _pending until the building is seen standing.
            _inFlight[result.Sequence] = order;
            if (order.BuildingType is { } placedType)
                _pending[result.Sequence] = (placedType, tile);
        }
    }

    private void Plan(ClientWorld world, HexCoord start, HexMap map, bool sandbox)
    {
        // A store near the start first.
        _queue.Enqueue(new Order(BuildingType.Storage, start + new HexCoord(-10, 4)));
        if (_food)
            _queue.Enqueue(new Order(BuildingType.Mill, start + new HexCoord(14, -2)));

        // Grid width for chains without a ring centre. For example, 5 chains give ceil(sqrt 5) = 3
        // columns, so chain i sits at ((i%3 - 1)*28, (i/3 - 1)*28) from the start.
        var columns = (int)Math.Ceiling(Math.Sqrt(_chains));
        var centres = new List<HexCoord>();

        // With a few chains, look for centres on a ring around the start whose
        // buildings all fit.
        if (_chains is > 1 and <= 6)
        {
            var planned = new List<(BuildingType Type, HexCoord Tile)> { (BuildingType.Storage, start + new HexCoord(-10, 4)) };
            if (_food)
                planned.AddRange([(BuildingType.Mill, start + new HexCoord(14, -2)), (BuildingType.Bakery, start + new HexCoord(14, 10))]);
            // Centres come from within 36 of the start but no closer than SearchRadius, nearest to
            // RingDistance first. Y then X break ties so the choice is deterministic.
            foreach (var centre in Spots.Ring(start, 36).Where(t => HexCoord.Distance(start, t) >= SearchRadius)
                .OrderBy(t => Math.Abs(HexCoord.Distance(start, t) - RingDistance)).ThenBy(t => t.Y).ThenBy(t => t.X))
            {
                if (centres.Count == _chains) break;
                // ChainBuildings is laid out from the headquarters tile, which is the centre
                // shifted by (-5, 0). The same shift is used for `at` below.
                var chain = ChainBuildings(centre + new HexCoord(-5, 0)).ToList();
                // Judged against the whole chain and everything already planned.
                if (centres.All(r => HexCoord.Distance(r, centre) >= ChainSpacing) &&
                    chain.All(b => GroundFits(world, b.Type, b.Tile, planned)))
                {
                    centres.Add(centre);
                    planned.AddRange(chain);
                }
            }
        }

        // Chains without a ring centre fall back to a grid around the start.
        for (var i = 0; i < _chains; i++)
        {
            var at = i < centres.Count ? centres[i] + new HexCoord(-5, 0)
                : start + new HexCoord((i % columns - columns / 2) * CellSize, (i / columns - columns / 2) * CellSize);
            var distance = HexCoord.Distance(start, at + new HexCoord(5, 0));
            // A tower is sent toward any chain centre beyond TowerReach, scaled onto the
            // TowerReach circle. For example, a centre 30 away at offset (30, 0) puts the tower at
            // start + (18, 0).
            if (_towers && distance > TowerReach)
            {
                var away = (at + new HexCoord(5, 0)) - start;
                var scale = (double)TowerReach / distance;
                _queue.Enqueue(new Order(BuildingType.SmallTower,
                    start + new HexCoord((int)Math.Round(away.X * scale), (int)Math.Round(away.Y * scale))));
            }
            // Only even chains get their own sawmill unless in a sandbox. The non-short-circuit |
            // is equivalent here because both sides are plain bools.
            if ((i % 2 == 0) | sandbox)
                _queue.Enqueue(new Order(BuildingType.Sawmill, at + SawmillOffset));
            _queue.Enqueue(new Order(BuildingType.Storage, at));
            var woodcutterTile = at + WoodcutterOffset;
            _queue.Enqueue(new Order(BuildingType.Woodcutter, woodcutterTile, NearTrees: true, ForChain: i, Planned: woodcutterTile));
            _queue.Enqueue(new Order(BuildingType.Forester, woodcutterTile + ForesterOffset, ForChain: i));
            _queue.Enqueue(new Order(null, at + new HexCoord(2, 2), Count: _carriersPerChain));
        }

        if (_food)
        {
            _queue.Enqueue(new Order(BuildingType.Bakery, start + new HexCoord(14, 10)));
            if (NearestMountain(map, start, 100) is { } rock)
                _queue.Enqueue(new Order(null, rock, Survey: true));
        }
    }

    /// <summary>
    /// Orders every selectable settler at the nearest enemy military building
    /// of a party we are at war with.
    /// </summary>
    private void Attack(ClientWorld world)
    {
        var selectable = world.Settlers.Keys.Where(id => UnitSelection.Selectable(world, id)).ToList();
        var target = world.Buildings.Values
            .Where(b => b.Player != world.PlayerId && !b.IsSite && MilitaryRules.IsMilitary(b.Type)
                && world.AtWar(world.PlayerId, b.Player))
            .OrderBy(b => HexCoord.Distance(world.StartTile, b.Tile)).ThenBy(b => b.Id).FirstOrDefault();
        // Nothing is sent and Attacks is not counted when there are no selectable settlers or no
        // enemy target.
        if (selectable.Count > 0 && target is not null)
        {
            _client.AttackBuilding(selectable, target.Tile);
            Attacks++;
        }
    }

    public int Attacks { get; private set; }

    /// <summary>The free tile with the most grown trees within a woodcutter's
    /// range.</summary>
    private HexCoord? BestWoodcutterTile(ClientWorld world, HexCoord around, ImmutableHashSet<HexCoord> refused)
    {
        var range = ProductionRules.For(BuildingType.Woodcutter).Radius;
        HexCoord? best = null;
        var most = 0;
        foreach (var tile in Spots.Ring(around, SearchRadius))
        {
            if (refused.Contains(tile) || !Fits(world, BuildingType.Woodcutter, tile)) continue;
            // Counts only trees whose grown tick has passed. A tile with no grown trees in range
            // is never chosen, because most starts at 0 and the comparison is strict.
            var trees = Spots.Ring(tile, range).Count(t => world.Trees.TryGetValue(t, out var at) && at <= world.Tick);
            if (trees > most) { most = trees; best = tile; }
        }
        return best;
    }

    /// <summary>
    /// A tile fits only if the client's build check passes, levelling is easy, and the footprint
    /// avoids every building sent but not yet seen standing.
    /// </summary>
    private bool Fits(ClientWorld world, BuildingType type, HexCoord tile)
        => world.CanBuildAt(tile, type, 0) && Levelling.IsEasy(world.Map, type, world.Faction, tile, 0) &&
           _pending.Values.All(p => !BuildingRules.FootprintsOverlap(p.Type, world.Faction, p.Tile, type, world.Faction, tile, 0, 0));

    /// <summary>The nearest tile where the building would fit.</summary>
    private HexCoord? NearestFit(ClientWorld world, BuildingType type, HexCoord around, ImmutableHashSet<HexCoord> refused, int radius = SearchRadius)
    {
        foreach (var tile in Spots.Ring(around, radius))
            if (!refused.Contains(tile) && Fits(world, type, tile))
                return tile;
        return null;
    }

    /// <summary>The first free tile at least seven tiles from the woodcutter,
    /// trying the usual forester offset first.</summary>
    private HexCoord? ForesterTile(ClientWorld world, HexCoord woodcutter, ImmutableHashSet<HexCoord> refused)
    {
        foreach (var tile in new[] { woodcutter + ForesterOffset }.Concat(Spots.Ring(woodcutter, 10)))
            if (HexCoord.Distance(woodcutter, tile) >= 7 && !refused.Contains(tile) && Fits(world, BuildingType.Forester, tile))
                return tile;
        return null;
    }

    private void OnResolved(CommandMessage command, CommandOutcome outcome)
    {
        // Any non-accepted outcome frees the reserved footprint, even for commands this bot no
        // longer tracks.
        if (outcome is not CommandOutcome.Accepted)
            _pending.Remove(command.Sequence);
        if (!_inFlight.Remove(command.Sequence, out var order)) return;

        if (outcome == CommandOutcome.Accepted)
        {
            Accepted++;
            // The first accepted sawmill gets priority outside a sandbox.
            // _sawmillFirst is only set outside a sandbox, so in a sandbox every accepted sawmill
            // checks this again and none gets priority.
            if (order.BuildingType == BuildingType.Sawmill && !_sawmillFirst && _client.World is { Sandbox: false })
            {
                _sawmillFirst = true;
                _client.SetPriority(order.Tile, priority: true);
            }
            return;
        }

        // A rate-limited order is re-queued unchanged, with no attempt or wait counted.
        if (outcome == CommandOutcome.RateLimited)
        {
            _queue.Enqueue(order);
            return;
        }

        // Refused for want of territory: try again later.
        if (outcome == CommandOutcome.OutsideTerritory && order.TerritoryWaits < MaxTerritoryWaits)
        {
            _queue.Enqueue(order with { TerritoryWaits = order.TerritoryWaits + 1, NotBeforeTick = (_client.World?.Tick ?? 0) + TerritoryRetryTicks });
            return;
        }

        // Carriers that could not be spawned there: place a port on that tile.
        if (outcome == CommandOutcome.BlockedTile && order is { BuildingType: null, Survey: false })
        {
            // This applies only to carrier orders, not to surveys, which have no building type
            // either.
            _queue.Enqueue(new Order(BuildingType.Dock, order.Tile));
            return;
        }

        if (Transient(outcome) && order.Attempt + 1 < MaxAttempts)
        {
            // The tile that failed is added to Refused so the next search skips it. NotBeforeTick
            // spaces retries by BlockedRetryTicks.
            _queue.Enqueue(order with { Attempt = order.Attempt + 1, Refused = (order.Refused ?? ImmutableHashSet<HexCoord>.Empty).Add(order.Tile), NotBeforeTick = (_client.World?.Tick ?? 0) + BlockedRetryTicks });
            return;
        }
        GaveUpOn.Add($"{order.BuildingType?.ToString() ?? (order.Survey ? "survey" : "carriers")} at {order.Tile}: {outcome}");
    }

    // Commands the connection lost are given up.
    private void OnLost(IReadOnlyList<CommandMessage> commands)
    {
        foreach (var command in commands)
        {
            _pending.Remove(command.Sequence);
            if (_inFlight.Remove(command.Sequence, out var order))
                GaveUpOn.Add($"{order.BuildingType?.ToString() ?? "order"} at {order.Tile}: lost");
        }
    }

    /// <summary>Outcomes worth retrying at another tile.</summary>
    private static bool Transient(CommandOutcome outcome) => outcome is
        CommandOutcome.BlockedTile or CommandOutcome.TooSteep or CommandOutcome.OutOfBounds;

    /// <summary>The buildings of one chain, laid out from its headquarters tile.</summary>
    private static IEnumerable<(BuildingType Type, HexCoord Tile)> ChainBuildings(HexCoord origin)
    {
        yield return (BuildingType.Storage, origin);
        yield return (BuildingType.Sawmill, origin + SawmillOffset);
        yield return (BuildingType.Woodcutter, origin + WoodcutterOffset);
        yield return (BuildingType.Forester, origin + WoodcutterOffset + ForesterOffset);
    }

    /// <summary>
    /// Whether the building's footprint lies on the map, on ground it can stand
    /// on, free of trees, rock and crops; clear of standing and planned
    /// buildings; keeps a way out past the solid bodies; and needs only easy
    /// levelling.
    /// </summary>
    private static bool GroundFits(ClientWorld world, BuildingType type, HexCoord door,
        List<(BuildingType Type, HexCoord Tile)> planned)
    {
        foreach (var tile in BuildingRules.Footprint(type, world.Faction, door, 0))
            if (!world.Map.Contains(tile) || !BuildingRules.CanStandOn(type, world.Map[tile]) ||
                world.Trees.ContainsKey(tile) || world.IsRockGround(tile) || world.Crops.ContainsKey(tile))
                return false;
        if (!world.Buildings.Values.All(b => !BuildingRules.FootprintsOverlap(type, world.Faction, door, b.Type, b.Faction, b.Tile, 0, b.Turn)) ||
            !planned.All(p => !BuildingRules.FootprintsOverlap(type, world.Faction, door, p.Type, world.Faction, p.Tile, 0, 0)))
            return false;
        var plannedBodies = planned.SelectMany(p => BuildingRules.SolidBody(p.Type, world.Faction, p.Tile, 0)).ToHashSet();
        var body = BuildingRules.SolidBody(type, world.Faction, door, 0).ToHashSet();
        // The exit check treats the planned chain's solid bodies as walls too, so buildings
        // accepted earlier in the plan cannot box this one in.
        if (!BuildingRules.HasWayOut(world.Map, door, t => body.Contains(t) || plannedBodies.Contains(t) || world.InSolidBody(t)))
            return false;
        return Levelling.IsEasy(world.Map, type, world.Faction, door, 0);
    }

    /// <summary>
    /// The nearest mountain tile within <paramref name="range"/> tiles of
    /// <paramref name="start"/>.
    /// </summary>
    private static HexCoord? NearestMountain(HexMap map, HexCoord start, int range)
    {
        // Starts at ring 1, so the start tile itself is never returned.
        for (var r = 1; r <= range; r++)
            for (var dy = -r; dy <= r; dy++)
                for (var dx = -r; dx <= r; dx++)
                {
                    var tile = start + new HexCoord(dx, dy);
                    if (HexCoord.Distance(start, tile) == r && map.Contains(tile) && map[tile] == Terrain.Mountain)
                        return tile;
                }
        return null;
    }

    private static HexCoord[] BuildRetryOffsets()
    {
        var offsets = new List<HexCoord> { new(0, 0) };
        foreach (var ring in new[] { 2, 4, 6 })
            foreach (var direction in HexDirections.All)
                offsets.Add(new HexCoord(HexDirections.Offset(direction).X * ring, HexDirections.Offset(direction).Y * ring));
        // One entry for the centre, then rings at 2, 4 and 6 along each hex direction, cut to
        // MaxAttempts so every Attempt below MaxAttempts indexes inside the array. With six
        // directions that is 1 + 18 = 19 entries, which matches MaxAttempts exactly.
        return offsets.Take(MaxAttempts).ToArray();
    }
}
