using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim.Pathfinding;

namespace Settlings.Sim;

public sealed partial class World
{
    /// <summary>Take a player's seat in or out of the match.</summary>
    private void SetStatus(int player, PlayerStatus status)
    {
        _status[player] = status;
        _events.Add(new WorldEvent { Kind = WorldEventKind.PlayerChanged, Entity = -1, Player = player });
        if (status == PlayerStatus.Defeated)
        {
            // Every agreement this seat was party to is off from now on.
            EndAgreements(player, -1);
        }
    }

    public int Progress(int player) => _progress[player];

    /// <summary>
    /// Each player's strength abroad, worked out from the buildings: the weapons in
    /// storage, the building materials in storage, the claiming towers and the homes.
    /// Each change rides the tick's events.
    /// </summary>
    private void UpdateStrength()
    {
        // The tally is laid out four slots per player: swords, building materials, claiming
        // towers, homes. For player 2 these are slots 8 to 11.
        var tally = _strengthTally;
        Array.Clear(tally);
        // Every tick rebuilds the tally from scratch, so the buffer is cleared first rather than
        // adjusted.
        foreach (var b in _buildings)
        {
            if (b.Removed) continue;
            var by = b.Player * 4;
            if (b.IsStorage)
            {
                tally[by] += b.Input(Good.Sword);
                tally[by + 1] += b.Input(Good.Log) + b.Input(Good.Stone);
            }
            else if (b.Claiming) tally[by + 2]++;
            else if (!b.IsSite && BuildingRules.Residents(b.Type) > 0) tally[by + 3]++;
        }
        for (var p = 0; p < PlayerCount; p++)
        {
            var abroad = MilitaryRules.StrengthAbroad(tally[p * 4], tally[p * 4 + 1], tally[p * 4 + 2], tally[p * 4 + 3]);
            // An event goes out only when the strength actually changes, so a steady tick adds
            // nothing.
            if (abroad == _strengthAbroad[p]) continue;
            _strengthAbroad[p] = abroad;
            _events.Add(new WorldEvent { Kind = WorldEventKind.StrengthChanged, Entity = -1, Player = p, Amount = abroad });
        }
    }

    /// <summary>
    /// Keep every tower's garrison at its target. An empty tower with nobody on the
    /// way first calls one defender of either kind, or else one from a nearby garrison.
    /// </summary>
    private void ManGarrisons()
    {
        foreach (var b in _military)
        {
            // This first pass only looks at towers with no defender inside and none on the way;
            // anything else is topped up by the second pass.
            if (b.Demolishing || b.GarrisonIds.Count + b.IncomingSwordsmen + b.IncomingBowmen > 0) continue;
            // The kind the target wants first, then the other.
            var (swords, bows) = Wanted(b);
            var fill = swords > 0 ? SettlerKind.Swordsman : SettlerKind.Bowman;
            var other = swords > 0 ? SettlerKind.Bowman : SettlerKind.Swordsman;
            CallSoldiers(b, fill, 1);
            // The second kind is tried only if the first call sent nobody, so an empty tower asks
            // for exactly one defender here.
            if (b.IncomingSwordsmen + b.IncomingBowmen == 0) CallSoldiers(b, other, 1);
            // Borrowing from another garrison is the last resort, used only when no free soldier
            // of either kind could set off.
            if (b.IncomingSwordsmen + b.IncomingBowmen == 0) CallFromGarrison(b);
        }
        foreach (var b in _military)
        {
            if (b.Demolishing) continue;
            // Surplus defenders are sent away before the shortfall is worked out, so the counts
            // below reflect what stays.
            LeaveOverTarget(b);
            var (swords, bows) = Wanted(b);
            int homed = 0, homedBows = 0;
            foreach (var id in b.GarrisonIds)
                if (_settlers[id].Kind == SettlerKind.Bowman) homedBows++; else homed++;
            // A zero or negative count sends nobody, because the loop in CallSoldiers runs only
            // while the count is above zero.
            CallSoldiers(b, SettlerKind.Swordsman, swords - homed - b.IncomingSwordsmen);
            CallSoldiers(b, SettlerKind.Bowman, bows - homedBows - b.IncomingBowmen);
        }
    }

    /// <summary>The defenders a tower wants right now.</summary>
    private static (int Swordsmen, int Bowmen) Wanted(Building tower)
        => tower.GarrisonTarget ?? MilitaryRules.Garrison(tower.Type);

    /// <summary>
    /// Send the garrison down to its target, most recent arrival first, always
    /// keeping one defender inside.
    /// </summary>
    private void LeaveOverTarget(Building tower)
    {
        // Without an explicit target there is nothing to trim; the default garrison from the rules
        // never sends anyone away.
        if (tower.GarrisonTarget is not var (wantSwords, wantBows)) return;
        int homedSwords = 0, homedBows = 0;
        foreach (var id in tower.GarrisonIds)
            if (_settlers[id].Kind == SettlerKind.Bowman) homedBows++; else homedSwords++;
        // This walks backwards so removing the current entry leaves the earlier indices valid. It
        // stops while one defender is left, even if both kinds are still over target.
        for (var i = tower.GarrisonIds.Count - 1; i >= 0 && tower.GarrisonIds.Count > 1; i--)
        {
            var id = tower.GarrisonIds[i];
            bool bow = _settlers[id].Kind == SettlerKind.Bowman;
            // Only a kind above its target loses men; the running counts drop with each departure,
            // so a kind stops once it is back at target.
            if (bow ? homedBows <= wantBows : homedSwords <= wantSwords) continue;
            if (bow) homedBows--; else homedSwords--;
            LeaveGarrison(id, ref _settlers[id], tower);
        }
    }

    /// <summary>A defender heading for the tower won't arrive after all.</summary>
    private static void NoLongerIncoming(Building tower, in Settler s)
    {
        // A soldier who now belongs to another player was never counted as incoming here, so
        // nothing is taken off.
        if (tower.Player != s.Player) return;
        if (s.Kind == SettlerKind.Bowman) tower.IncomingBowmen--; else tower.IncomingSwordsmen--;
    }

    /// <summary>
    /// Pull the last arrived defender from the nearest own tower in the same region
    /// that holds at least two.
    /// </summary>
    private void CallFromGarrison(Building tower)
    {
        var region = _regions.RegionOf(tower.Tile);
        Building? donor = null;
        foreach (var b in _military)
            if (b != tower && b.Player == tower.Player && !b.Demolishing && b.GarrisonIds.Count >= 2 &&
                _regions.RegionOf(b.Tile) == region && (donor is null ||
                    HexCoord.Distance(b.Tile, tower.Tile) < HexCoord.Distance(donor.Tile, tower.Tile))) donor = b;
        if (donor is null) return;
        var ids = donor.GarrisonIds;
        // The last entry is the most recent arrival, which matches the order LeaveOverTarget uses.
        var id = ids[^1];
        var kind = _settlers[id].Kind;
        // The soldier goes back to the free pool first; CallSoldiers then picks him up again as
        // the nearest of his kind. A nearer free soldier of that kind could be chosen instead.
        LeaveGarrison(id, ref _settlers[id], donor);
        CallSoldiers(tower, kind, 1);
    }

    /// <summary>
    /// Dispatch up to <paramref name="wanted"/> free soldiers of one kind toward a tower:
    /// the nearest each time, so a second tower built close to the first doesn't pull
    /// the defence across town.
    /// </summary>
    private void CallSoldiers(Building tower, SettlerKind kind, int wanted)
    {
        var pool = _freeSoldiers[FreeIndex(tower.Player, kind)];
        var towerRegion = _regions.RegionOf(tower.Tile);
        // The pool's predicate reads the mark, so it goes first.
        _calling = tower.Id + 1;
        for (; wanted > 0; wanted--)
        {
            var picked = pool.FindNearest(tower.Tile, int.MaxValue, _regions, towerRegion, _notOrderedOutOfCalling);
            // A negative result means no free soldier can reach the tower's region, so asking
            // again would also fail.
            if (picked < 0) break;
            pool.Remove(picked);
            ref var soldier = ref _settlers[picked];
            soldier.Destination = tower.Id;
            // Destination is set before the walk starts. If the walk can't start, the soldier goes
            // back to the pool and the loop stops rather than trying the next nearest.
            if (!TryStartWalk(picked, ref soldier, tower.Tile, SettlerTask.ToGarrison))
            {
                BecomeFreeSoldier(picked, ref soldier);
                break;
            }
            if (kind == SettlerKind.Bowman) tower.IncomingBowmen++; else tower.IncomingSwordsmen++;
        }
    }

    /// <summary>
    /// Whether the tower has a place for one more defender of this kind, counting the
    /// walkers heading there (not when the one asking is arriving).
    /// </summary>
    private bool HasRoom(Building tower, SettlerKind kind, bool arriving = false)
    {
        if (MilitaryRules.IsSpecial(kind)) return false;
        var (wantSwords, wantBows) = Wanted(tower);
        var wanted = kind == SettlerKind.Bowman ? wantBows : wantSwords;
        int homed = tower.GarrisonIds.Count(id => _settlers[id].Kind == kind);
        int heading = kind == SettlerKind.Bowman ? tower.IncomingBowmen : tower.IncomingSwordsmen;
        // An arriving walker is already counted among the heading ones, so that count is left out
        // for him. Otherwise he would block his own place.
        return homed + (arriving ? 0 : heading) < wanted;
    }

    private void EnterGarrison(int id, ref Settler s, Building tower)
    {
        s.Home = tower.Id;
        s.LeftTower = 0;
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.Garrisoned;
        s.Destination = -1;
        s.WakeTick = int.MaxValue;
        tower.GarrisonIds.Add(id);
        // Once garrisoned, the soldier leaves both the free pool and the player's soldier list,
        // whether or not he was in them.
        _soldiersAt[s.Player].RemoveIfPresent(id);
        _freeSoldiers[FreeIndex(s.Player, s.Kind)].RemoveIfPresent(id);
        s.Foe = -1;
        _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = id, Tile = s.Tile, SettlerKind = s.Kind, Home = tower.Id, Rank = s.Rank });
        MarkChanged(tower);
        // The first defender in makes the tower claim land. Without a territory map the tower is
        // only flagged as claiming, and no claim is applied.
        if (!tower.Claiming && _territory is not null)
        {
            tower.Claiming = true;
            _territory.AddClaim(tower.Id, tower.Player, tower.Tile, BuildingRules.ClaimRadius(tower.Type), _hasBuilding);
            ApplyTerritoryChanges();
        }
        else tower.Claiming = true;
    }

    private void LeaveGarrison(int id, ref Settler s, Building tower)
    {
        // The soldier is taken out of the tower before the event and the change mark, so both see
        // the new garrison.
        tower.GarrisonIds.Remove(id);
        s.Home = -1;
        _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = id, Tile = s.Tile, SettlerKind = s.Kind, Home = -1, Rank = s.Rank });
        MarkChanged(tower);
        BecomeFreeSoldier(id, ref s);
    }

    /// <summary>Put a free soldier of the given kind and rank on the map.</summary>
    public int SpawnSoldier(int player, SettlerKind kind, int rank, HexCoord tile)
    {
        // Rank must give a level of at least one and be no higher than seven, or the call throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(MilitaryRules.Level(rank), 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(rank, 7);
        if (!MilitaryRules.IsSoldier(kind)) throw new ArgumentException($"{kind} isn't a soldier.", nameof(kind));
        var id = Spawn(kind, player, tile, -1, rank);
        BecomeFreeSoldier(id, ref _settlers[id]);
        return id;
    }

    /// <summary>Set a soldier on a foe and wake him next tick.</summary>
    internal void TurnOn(int id, int foe)
    {
        _settlers[id].Foe = foe;
        // Waking on the next tick lets the soldier react to the foe on the following update, not
        // in the middle of this one.
        _settlers[id].WakeTick = Tick + 1;
    }

    /// <summary>Count a walk on (or off, with a negative delta) every tile it crosses.</summary>
    private void HoldPath(HexCoord from, List<HexDirection> path, int delta)
    {
        var tile = from;
        // The start tile is counted as well as every tile stepped onto, so a path of n steps
        // touches n+1 tiles.
        _pathUse[_map.IndexOf(tile)] += delta;
        foreach (var dir in path)
        {
            tile = tile.Neighbor(dir);
            _pathUse[_map.IndexOf(tile)] += delta;
        }
    }

    private void SetAltitude(HexCoord tile, int altitude)
    {
        // Writing the same height again is skipped, so no altitude event goes out without a real
        // change.
        if (_map.Altitude(tile) == altitude) return;
        _map.SetAltitude(tile, altitude);
        _events.Add(new WorldEvent { Kind = WorldEventKind.AltitudeChanged, Entity = -1, Tile = tile, Amount = altitude });
    }

    /// <summary>
    /// Send a digger to the nearest reachable levelling site with room, priority sites
    /// first, onto the free tile with the most earth left to move.
    /// </summary>
    private void LookForDigging(int id, ref Settler s)
    {
        Building? site = null;
        var best = int.MaxValue;
        foreach (var b in _sites)
        {
            // At most four diggers work one site at a time.
            if (b.Player != s.Player || !b.IsLevelling || b.Diggers >= Rules.MaxDiggersPerSite || b.Demolishing || b.Stopped) continue;
            // A priority site has 2^20 taken off its distance, so any reachable priority site
            // beats every ordinary one. Distance still decides among sites of the same kind.
            var score = HexCoord.Distance(s.Tile, b.Tile) - (b.Priority ? 1 << 20 : 0);
            if (score < best && _regions.Connected(s.Tile, b.Tile))
            {
                site = b;
                best = score;
            }
        }
        var here = s.Tile;
        if (site is not null)
        {
            // Tiles furthest from their target height come first, then the nearest to the digger.
            // The map index breaks ties, so the choice is the same on every run.
            var order = DiggingLeft(site, site.LevelTarget)
                .OrderByDescending(w => Math.Abs(_map.Altitude(w.Tile) - w.Target))
                .ThenBy(w => HexCoord.Distance(here, w.Tile))
                .ThenBy(w => _map.IndexOf(w.Tile));
            foreach (var (tile, _) in order)
            {
                var index = _map.IndexOf(tile);
                // A reserved tile already has a digger, so two diggers never share one.
                if (_reserved[index]) continue;
                _reserved[index] = true;
                s.Target = tile;
                s.Destination = site.Id;
                site.Diggers++;
                if (TryStartWalk(id, ref s, tile, SettlerTask.ToDig)) return;
                // If the walk fails, the reservation and digger count are handed back, and the
                // next tile is tried.
                LeaveDigging(ref s);
            }
        }
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        // With nothing to dig, the digger looks again 14 ticks later.
        s.WakeTick = Tick + 14;
    }

    /// <summary>
    /// One spade of earth: move the tile's height one step toward its target, and keep
    /// digging while this tile is among the furthest off.
    /// </summary>
    private void FinishDig(int id, ref Settler s)
    {
        var site = _buildings[s.Destination];
        var index = _map.IndexOf(s.Target);
        if (site.Removed || site.Demolishing || site.Stopped || !site.IsLevelling)
        {
            LeaveDigging(ref s);
            BecomeIdle(id, ref s, false);
        }
        else if (_pathUse[index] > 0)
        {
            // Somebody's walk crosses the tile: wait for it to clear.
            Stats.DigWaits++;
            StartWork(id, ref s, 14, SettlerTask.Dig);
        }
        else
        {
            var altitude = _map.AltitudeAt(index);
            var left = DiggingLeft(site, site.LevelTarget);
            var target = altitude;
            var most = 0;
            foreach (var (tile, want) in left)
            {
                most = Math.Max(most, Math.Abs(_map.Altitude(tile) - want));
                if (tile == s.Target) target = want;
            }
            // The height moves by at most one step per spade. If the tile is no longer on the
            // list, the target stays at the current height and nothing changes.
            SetAltitude(s.Target, altitude + Math.Sign(target - altitude));
            var remaining = Math.Abs(_map.AltitudeAt(index) - target);
            // The digger stays on the tile while it is within two steps of the worst tile on the
            // site. Example: with the worst tile 5 off, he keeps digging here while 3 or more are
            // left.
            if (remaining > 0 && remaining >= most - 2)
            {
                StartWork(id, ref s, Rules.DigTicks, SettlerTask.Dig);
            }
            else
            {
                LeaveDigging(ref s);
                // The site finishes levelling only once no tile is left off its height.
                if (DiggingLeft(site, site.LevelTarget).Count == 0)
                {
                    EndLevelling(site);
                    MarkChanged(site);
                }
                BecomeIdle(id, ref s, false);
            }
        }
    }

    /// <summary>Ground levelling may not move: under a building, or graded for another site.</summary>
    private bool FixedGround(HexCoord tile, int site)
    {
        var index = _map.IndexOf(tile);
        // A tile graded for another site is fixed. A zero mark means not graded, and a site's own
        // mark is its id plus one.
        return _footprintAt[index] != 0 || _gradedFor[index] != 0 && _gradedFor[index] != site + 1;
    }

    /// <summary>The tiles of a site still off their levelled height, each with its target.</summary>
    private List<(HexCoord Tile, int Target)> DiggingLeft(Building site, int target)
    {
        var left = new List<(HexCoord Tile, int Target)>();
        if (Levelling.NeedsLevelling(site.Type))
            Levelling.Plan(_map, site.Type, site.Faction, site.Tile, target, site.Turn, t => FixedGround(t, site.Id), left);
        return left;
    }

    private void EndLevelling(Building site)
    {
        site.LevelTarget = -1;
        _obstacles.Avoid(site.Footprint, false);
        _levelling--;
        foreach (var index in site.Graded)
            if (_gradedFor[index] == site.Id + 1) _gradedFor[index] = 0;
        site.Graded.Clear();
    }

    private void LeaveDigging(ref Settler s)
    {
        _reserved[_map.IndexOf(s.Target)] = false;
        _buildings[s.Destination].Diggers--;
        s.Destination = -1;
    }

    /// <summary>
    /// Send a builder to the nearest reachable site with materials and room, priority
    /// sites first.
    /// </summary>
    private void LookForSite(int id, ref Settler s)
    {
        Building? site = null;
        var best = int.MaxValue;
        foreach (var b in _sites)
        {
            // At most two builders work one site, and only while it has materials and is past
            // levelling.
            if (b.Player != s.Player || b.InputTotal == 0 || b.Builders >= Rules.MaxBuildersPerSite || b.Demolishing || b.Stopped || b.IsLevelling) continue;
            var score = HexCoord.Distance(s.Tile, b.Tile) - (b.Priority ? 1 << 20 : 0);
            if (score < best && _regions.Connected(s.Tile, b.Tile))
            {
                site = b;
                best = score;
            }
        }
        if (site is null)
        {
            s.WakeTick = Tick + 14;
            return;
        }
        site.Builders++;
        s.Destination = site.Id;
        // If the walk can't start, the builder's place is given back at once so the site isn't
        // blocked.
        if (!TryStartWalk(id, ref s, site.Tile, SettlerTask.ToSite)) LeaveSite(id, ref s);
    }

    /// <summary>Build with the next material on the site, or leave when there is none.</summary>
    private void BuildOrLeave(int id, ref Settler s)
    {
        var site = _buildings[s.Destination];
        foreach (var good in BuildingRules.Materials)
        {
            // The site's state is checked on every material, so a stopped or demolishing site
            // sends the builder away.
            if (site.Input(good) == 0 || site.Demolishing || site.Stopped) continue;
            site.UseMaterial(good);
            MarkChanged(site);
            StartWork(id, ref s, Rules.BuildTicksPerMaterial, SettlerTask.Build);
            return;
        }
        LeaveSite(id, ref s);
    }

    private void LeaveSite(int id, ref Settler s)
    {
        _buildings[s.Destination].Builders--;
        s.Destination = -1;
        BecomeIdle(id, ref s, false);
    }

    /// <summary>
    /// Send the idle carrier nearest the nearest supplier to fetch one good for the
    /// consumer. False when nobody could go.
    /// </summary>
    private bool TryDispatch(Building consumer, Good good, SpatialIndex suppliers)
    {
        var regions = CarrierRegions;
        var region = regions.RegionOf(consumer.Tile);
        // Region zero has no walkable connection, so there is nothing to dispatch.
        if (region == 0) return false;
        if (suppliers.Count == 0 || _idleCarriers[consumer.Player].Count == 0) return false;
        // The supplier is chosen nearest the consumer, and then the carrier nearest that supplier,
        // both searched within 256 and the consumer's region.
        var supplierId = suppliers.FindNearest(consumer.Tile, Rules.TransportRadius, regions, region, null);
        if (supplierId < 0) return false;
        var supplier = _buildings[supplierId];
        var carrierId = _idleCarriers[consumer.Player].FindNearest(supplier.Tile, Rules.TransportRadius, regions, region, null);
        if (carrierId < 0) return false;
        ref var carrier = ref _settlers[carrierId];
        _idleCarriers[consumer.Player].Remove(carrierId);
        // The good is promised and counted as incoming before the walk starts. If the walk fails,
        // each of these steps is undone so neither side keeps a phantom good.
        supplier.Promise(good);
        UpdateSupplier(supplier);
        consumer.AddIncoming(good);
        carrier.Source = supplier.Id;
        carrier.Destination = consumer.Id;
        carrier.JobGood = good;
        if (TryStartWalk(carrierId, ref carrier, supplier.Drop, SettlerTask.ToPickup)) return true;
        supplier.Unpromise(good);
        UpdateSupplier(supplier);
        consumer.RemoveIncoming(good);
        BecomeIdleCarrier(carrierId, ref carrier);
        return false;
    }

    /// <summary>The living boats that belong to a dock.</summary>
    public IEnumerable<int> BoatsOf(int dock)
    {
        for (var id = 0; id < _settlerCount; id++)
        {
            var s = _settlers[id];
            if (!s.Dead && s.DockId == dock && Boats.IsBoat(s.Kind)) yield return id;
        }
    }

    /// <summary>Queue a boat at one of the player's finished docks, up to four at a time.</summary>
    private CommandOutcome OrderBoat(PlayerCommand command)
    {
        var dock = OwnBuildingAt(command.Player, command.Tile);
        if (dock is null || dock.IsSite || dock.Type != BuildingType.Dock || dock.Demolishing) return CommandOutcome.NoBuilding;
        var kind = (SettlerKind)(byte)command.Count;
        // The kind comes from the command's count, which must fit in a byte. A dock holds at most
        // four boat orders.
        if (command.Count is < 0 or > 255 || !Boats.IsBoat(kind) || dock.BoatOrders.Count >= DockRules.MaxOrders) return CommandOutcome.InvalidCount;
        dock.BoatOrders.Add(kind);
        // Moving the next request to now makes the dock ask for the boat's goods straight away.
        dock.NextRequestTick = Tick;
        MarkChanged(dock);
        return CommandOutcome.Accepted;
    }

    /// <summary>
    /// Whether a dock still wants a good: for an expedition being gathered, for the
    /// queued boats, or as ammunition.
    /// </summary>
    private bool DockWants(Building dock, Good good)
    {
        var gathering = dock.Expedition is { Phase: ExpeditionPhase.Gathering or ExpeditionPhase.Ready };
        var wanted = gathering ? DockRules.ExpeditionGoods(good, dock.Faction) : 0;
        if (good is Good.Plank or Good.Iron)
        {
            // The boat under way has already taken its goods.
            var forBoats = 0;
            // Once the first boat is under way its goods are already spent, so counting starts at
            // the second order.
            for (var i = dock.BoatReadyTick < 0 ? 0 : 1; i < dock.BoatOrders.Count; i++)
                forBoats += DockRules.Cost(dock.BoatOrders[i], good);
            // The boats' demand is capped at the cost of two boats. Planks are capped by the
            // ferry's cost and iron by the warship's.
            wanted += Math.Min(forBoats, 2 * DockRules.Cost(good == Good.Plank ? SettlerKind.Ferry : SettlerKind.Warship, good));
        }
        if (good == Good.Stone && !dock.IsSite) wanted += AmmunitionWanted(dock);
        // The dock wants the good only while stock plus goods on the way is below what it needs,
        // and it has space left.
        return wanted > 0 && dock.Input(good) + dock.Incoming(good) < wanted && dock.InputFree > 0;
    }

    /// <summary>
    /// Run the docks: every seventh tick the sea traffic, and on each dock the next
    /// ordered boat, from taking its goods through building to calling a crew.
    /// </summary>
    private void UpdateDocks()
    {
        if (Tick % 7 == 0)
        {
            SendPeople();
            GatherExpeditions();
            DispatchCargoBoats();
        }
        // The list is walked backwards so a removed dock can be dropped during the loop.
        for (var i = _docks.Count - 1; i >= 0; i--)
        {
            var dock = _docks[i];
            if (dock.Removed)
            {
                _docks.RemoveAt(i);
                continue;
            }
            if (dock.Demolishing || dock.Stopped || dock.BoatOrders.Count == 0) continue;
            var kind = dock.BoatOrders[0];
            var buildTicks = DockRules.BuildSeconds(kind) * Rules.TicksPerSecond;
            if (dock.BoatReadyTick < 0)
            {
                // Goods set aside for an expedition don't go into the boat.
                var gathering = dock.Expedition is { Phase: ExpeditionPhase.Gathering or ExpeditionPhase.Ready };
                var lacking = false;
                foreach (var good in DockRules.BoatGoods)
                    lacking |= dock.Input(good) - (gathering ? DockRules.ExpeditionGoods(good, dock.Faction) : 0) < DockRules.Cost(kind, good);
                if (lacking) continue;
                foreach (var good in DockRules.BoatGoods)
                    for (var n = DockRules.Cost(kind, good); n > 0; n--) dock.TakeInput(good);
                dock.BoatReadyTick = Tick + buildTicks;
                dock.BoatProgress = 0;
                MarkChanged(dock);
            }
            else if (Tick < dock.BoatReadyTick)
            {
                // The progress is rounded down to tens and reported only when the tens digit
                // changes. For a build of 140 ticks with 70 left, that is 50.
                var percent = 100 - (dock.BoatReadyTick - Tick) * 100 / buildTicks;
                if (percent / 10 != dock.BoatProgress / 10)
                {
                    dock.BoatProgress = percent / 10 * 10;
                    MarkChanged(dock);
                }
            }
            else
            {
                // One crew is sent at a time, and only every seventh tick.
                if (dock.Crewing || Tick % 7 != 0) continue;
                if (dock.BoatProgress != 100)
                {
                    dock.BoatProgress = 100;
                    MarkChanged(dock);
                }
                var region = CarrierRegions.RegionOf(dock.Tile);
                var crewId = region == 0 ? -1 : _idleCarriers[dock.Player].FindNearest(dock.Tile, int.MaxValue, CarrierRegions, region, null);
                if (crewId < 0) continue;
                ref var crew = ref _settlers[crewId];
                _idleCarriers[dock.Player].Remove(crewId);
                crew.Destination = dock.Id;
                // The crewing flag is set before the walk, and cleared again if the walk fails, so
                // the next check can send someone.
                dock.Crewing = true;
                if (TryStartWalk(crewId, ref crew, dock.Tile, SettlerTask.ToDock)) continue;
                dock.Crewing = false;
                crew.Destination = -1;
                BecomeIdleCarrier(crewId, ref crew);
            }
        }
    }

    /// <summary>
    /// A carrier reaching a dock with a finished boat becomes that boat, afloat at the
    /// berth; otherwise he goes back to carrying.
    /// </summary>
    private void Crew(int id, ref Settler s)
    {
        var dock = _buildings[s.Destination];
        s.Destination = -1;
        dock.Crewing = false;
        // If the dock lost its boat or it isn't ready yet, the carrier goes back to carrying.
        if (dock.Removed || dock.Demolishing || dock.BoatOrders.Count == 0 || dock.BoatReadyTick < 0 || Tick < dock.BoatReadyTick)
        {
            BecomeIdleCarrier(id, ref s);
            return;
        }
        var kind = dock.BoatOrders[0];
        dock.BoatOrders.RemoveAt(0);
        dock.BoatReadyTick = -1;
        dock.BoatProgress = 0;
        MarkChanged(dock);
        var from = s.Tile;
        s.Kind = kind;
        s.Home = -1;
        s.DockId = dock.Id;
        s.Tile = dock.Berth;
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        s.WakeTick = int.MaxValue;
        Afloat(id, ref s);
        _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = id, Tile = s.Tile, SettlerKind = s.Kind, Home = -1, Rank = s.Rank });
        // A sector-crossing event goes out when the move from the carrier's tile to the berth
        // changes sector.
        if (Sectors.Of(from) != Sectors.Of(s.Tile))
            _events.Add(new WorldEvent { Kind = WorldEventKind.SectorCrossed, Entity = id, Tile = s.Tile, PreviousTile = from });
        // A walk of length zero places the boat at the berth.
        _events.Add(new WorldEvent { Kind = WorldEventKind.Walk, Entity = id, Tile = s.Tile, Task = SettlerTask.None, PathStart = _eventPaths.Count, PathLength = 0 });
    }

    /// <summary>
    /// A boat come to a dock for a load: a cargo boat takes the first shipment waiting there, a
    /// load at most, to where it goes; a ferry sails a boarded expedition, or takes across the
    /// passengers waiting for the same dock as the first of them.
    /// </summary>
    private void Load(int id, ref Settler s)
    {
        var dock = _buildings[s.Source];
        s.Source = -1;
        if (dock.Removed || dock.Demolishing)
        {
            BecomeIdleBoat(ref s);
            return;
        }
        if (s.Kind == SettlerKind.CargoBoat)
        {
            if (dock.Outbound.Count == 0)
            {
                BecomeIdleBoat(ref s);
                return;
            }
            // The outbound goods are sorted by destination and good, so every peer ships the same
            // load first.
            var ((to, good), waiting) = dock.Outbound.First();
            var load = Math.Min(waiting, CargoLoad);
            if (waiting == load) dock.Outbound.Remove((to, good));
            else dock.Outbound[(to, good)] = waiting - load;
            MarkChanged(dock);
            PickUp(id, ref s, good);
            s.Pack = load;
            s.Destination = to;
            // A beach is minus two minus the index of the water it is landed from.
            if (TryStartWalk(id, ref s, to >= 0 ? _buildings[to].Berth : _map.CoordOf(-2 - to), SettlerTask.Ship)) return;
            // No way there: the load waits at the dock for another boat.
            dock.Outbound[(to, good)] = dock.Outbound.GetValueOrDefault((to, good)) + load;
            Drop(id, ref s);
            BecomeIdleBoat(ref s);
            return;
        }
        if (dock.Expedition is { Phase: ExpeditionPhase.Ready } expedition)
        {
            SailExpedition(id, ref s, dock, expedition);
            return;
        }
        if (dock.Passengers.Count == 0)
        {
            BecomeIdleBoat(ref s);
            return;
        }
        var going = _settlers[dock.Passengers[0]].ExportTo;
        var riders = dock.Passengers.Where(p => _settlers[p].ExportTo == going).Take(FerryCapacity).ToList();
        // The riders are aboard before the ferry sets off, in case it is there already.
        dock.Passengers.RemoveAll(riders.Contains);
        _aboard[id] = riders;
        s.Destination = going;
        LoadChanged(id, in s);
        if (TryStartWalk(id, ref s, _buildings[going].Berth, SettlerTask.Ship)) return;
        _aboard.Remove(id);
        dock.Passengers.AddRange(riders);
        LoadChanged(id, in s);
        BecomeIdleBoat(ref s);
    }

    /// <summary>
    /// A boat at the end of its voyage: an expedition lands, a cargo boat unloads into the dock it
    /// sailed for or onto the beach, and a ferry puts its passengers ashore at their dock.
    /// </summary>
    private void Deliver(int id, ref Settler s)
    {
        if (_expeditionsAfloat.Remove(id, out var expedition))
        {
            LandExpedition(id, ref s, expedition);
            return;
        }
        if (s.Kind == SettlerKind.CargoBoat)
        {
            var good = s.Carrying!.Value;
            var to = s.Destination;
            Expect(to, good, -s.Pack);
            if (to >= 0 && !_buildings[to].Removed)
            {
                // The dock hands what came in on like any producer's output.
                var dock = _buildings[to];
                for (var i = 0; i < s.Pack; i++) dock.AddOutput(good);
                MarkChanged(dock);
                UpdateSupplier(dock);
            }
            else DropAshore(s.Player, to >= 0 ? _buildings[to].Tile : Beach(s.Player, s.Tile), good, s.Pack, DockRules.LoadReach);
            Drop(id, ref s);
            BecomeIdleBoat(ref s);
            return;
        }
        var arrival = _buildings[s.Destination];
        if (_aboard.Remove(id, out var riders))
            foreach (var rider in riders)
            {
                ref var p = ref _settlers[rider];
                if (p.Dead) continue;
                arrival.PeopleIncoming[PeopleIndex(p.Kind)] = Math.Max(0, arrival.PeopleIncoming[PeopleIndex(p.Kind)] - 1);
                Teleport(rider, ref p, arrival.Drop);
                LandAsBefore(rider, ref p);
            }
        LoadChanged(id, in s);
        BecomeIdleBoat(ref s);
    }

    /// <summary>The land beside a landing that goods were shipped to it for; the landing itself when it
    /// is no longer beside that land.</summary>
    private HexCoord Beach(int player, HexCoord landing)
    {
        foreach (var ((owner, region), water) in _landings)
            if (owner == player && water == landing)
                foreach (var direction in HexDirections.All)
                    if (CarrierRegions.RegionOf(landing.Neighbor(direction)) == region) return landing.Neighbor(direction);
        return landing;
    }

    /// <summary>
    /// Someone called to a dock to go over the water waits there: an expedition's crew until it
    /// sails, anyone else for a ferry to the dock he is going to.
    /// </summary>
    private void Board(int id, ref Settler s)
    {
        var dock = _buildings[s.Destination];
        // The expedition's own crew is called with the dock as both ends.
        if (s.ExportTo == dock.Id)
        {
            if (dock.Expedition is { Phase: ExpeditionPhase.Gathering } expedition && !dock.Removed)
            {
                expedition.Crew.Add(id);
                WaitAboard(ref s);
                MarkChanged(dock);
            }
            else LandAsBefore(id, ref s);
            return;
        }
        if (dock.Removed || dock.Demolishing)
        {
            var going = _buildings[s.ExportTo];
            going.PeopleIncoming[PeopleIndex(s.Kind)] = Math.Max(0, going.PeopleIncoming[PeopleIndex(s.Kind)] - 1);
            LandAsBefore(id, ref s);
            return;
        }
        dock.Passengers.Add(id);
        WaitAboard(ref s);
        MarkChanged(dock);
    }

    /// <summary>
    /// Bring a good over the water: to the consumer's nearest dock, or else to a beach
    /// landing, from an own dock on the same sea whose land holds the nearest supplier.
    /// </summary>
    private void TryImport(Building consumer, Good good)
    {
        var regions = CarrierRegions;
        var region = regions.RegionOf(consumer.Tile);
        if (region == 0) return;
        Building? dock = null;
        foreach (var b in _docks)
            if (b.Player == consumer.Player && !b.Removed && !b.Demolishing && regions.RegionOf(b.Tile) == region &&
                (dock is null || HexCoord.Distance(b.Tile, consumer.Tile) < HexCoord.Distance(dock.Tile, consumer.Tile))) dock = b;
        // A beach landing is looked for only when the consumer's region has no own dock.
        HexCoord? beach = dock is null ? Landing(consumer.Player, region, consumer.Tile) : null;
        if (dock is null && beach is null) return;
        // A site asks for up to eight of what it still needs; any other consumer keeps two on the
        // way.
        var wanted = consumer.IsSite ? Math.Min(consumer.SiteWants(good), 8) : 2;
        var coming = dock is not null
            ? dock.Imports[(byte)good] + dock.Available(good)
            : _beachImports.GetValueOrDefault((_map.IndexOf(beach!.Value), good));
        if (coming >= wanted) return;
        var sea = _water.RegionOf(dock?.Berth ?? beach!.Value);
        // Supplier lists are kept 36 per player, one for each good.
        var suppliers = _suppliers[consumer.Player * Rules.GoodCount + (byte)good];
        if (suppliers.Count == 0 || _idleCarriers[consumer.Player].Count == 0) return;
        Building? port = null;
        var supplierId = -1;
        var best = int.MaxValue;
        foreach (var b in _docks)
        {
            if (b.Player != consumer.Player || b.Removed || b.Demolishing || _water.RegionOf(b.Berth) != sea) continue;
            var portRegion = regions.RegionOf(b.Tile);
            // The port must be on other land than the consumer, on the same sea.
            if (portRegion == 0 || portRegion == region) continue;
            var nearest = suppliers.FindNearest(b.Tile, Rules.TransportRadius, regions, portRegion, null);
            if (nearest < 0) continue;
            var distance = HexCoord.Distance(b.Tile, _buildings[nearest].Tile);
            if (distance < best)
            {
                best = distance;
                supplierId = nearest;
                port = b;
            }
        }
        if (port is null) return;
        // A beach is encoded as minus two minus its map index, which keeps it apart from dock ids
        // and from minus one.
        var to = dock?.Id ?? -2 - _map.IndexOf(beach!.Value);
        var supplier = _buildings[supplierId];
        var carrierId = _idleCarriers[consumer.Player].FindNearest(supplier.Tile, Rules.TransportRadius, regions, regions.RegionOf(port.Tile), null);
        if (carrierId < 0) return;
        ref var carrier = ref _settlers[carrierId];
        _idleCarriers[consumer.Player].Remove(carrierId);
        supplier.Promise(good);
        UpdateSupplier(supplier);
        // The import is expected before the walk starts and taken back if the walk fails.
        this.Expect(to, good, 1);
        carrier.Source = supplier.Id;
        carrier.Destination = port.Id;
        carrier.JobGood = good;
        carrier.ExportTo = to;
        if (TryStartWalk(carrierId, ref carrier, supplier.Tile, SettlerTask.ToPickup)) return;
        supplier.Unpromise(good);
        UpdateSupplier(supplier);
        this.Expect(to, good, -1);
        BecomeIdleCarrier(carrierId, ref carrier);
    }

    /// <summary>A carrier bringing an export leaves it at the port, to wait there for a cargo boat to
    /// where it goes.</summary>
    private void DropForShipping(int id, ref Settler s)
    {
        var port = _buildings[s.Destination];
        Drop(id, ref s);
        port.Outbound[(s.ExportTo, s.JobGood)] = port.Outbound.GetValueOrDefault((s.ExportTo, s.JobGood)) + 1;
        MarkChanged(port);
        BecomeIdleCarrier(id, ref s);
    }

    /// <summary>An export that will not reach the port is no longer expected where it was going.</summary>
    private void CancelExport(ref Settler s)
    {
        Expect(s.ExportTo, s.JobGood, -1);
        s.ExportTo = -1;
    }

    /// <summary>
    /// Sends an idle cargo boat to each port with goods waiting to be shipped: the nearest on the
    /// port's water, and only while no other boat is on its way there.
    /// </summary>
    private void DispatchCargoBoats()
    {
        foreach (var port in _docks)
        {
            if (port.Outbound.Count == 0 || port.Removed || port.Demolishing) continue;
            if (NearestIdleBoat(port, SettlerKind.CargoBoat) is not { } boat) continue;
            ref var s = ref _settlers[boat];
            s.Source = port.Id;
            if (!TryStartWalk(boat, ref s, port.Berth, SettlerTask.ToLoad)) BecomeIdleBoat(ref s);
        }
    }

    /// <summary>
    /// The player's idle boat of a kind nearest the dock's berth on the same water, lowest id on
    /// ties; null when there is none, or when one is already on its way to the dock.
    /// </summary>
    private int? NearestIdleBoat(Building dock, SettlerKind kind)
    {
        var sea = _water.RegionOf(dock.Berth);
        int? boat = null;
        var best = int.MaxValue;
        for (var id = 0; id < _settlerCount; id++)
        {
            ref var s = ref _settlers[id];
            if (s.Dead || s.Kind != kind || s.Player != dock.Player) continue;
            if (s.Source == dock.Id) return null;
            if (s.State != SettlerState.Idle || s.Source >= 0 || s.Destination != -1 || _aboard.ContainsKey(id)
                || _water.RegionOf(s.Tile) != sea) continue;
            var distance = HexCoord.Distance(s.Tile, dock.Berth);
            if (distance < best)
            {
                best = distance;
                boat = id;
            }
        }
        return boat;
    }

    /// <summary>
    /// Ferries people over the water. A ferry is sent to each dock with a boarded expedition or
    /// people waiting; and a dock's land lacking a carrier, or a builder or digger its sites need,
    /// calls one from another of the player's docks on the same water, one of each kind at a time.
    /// </summary>
    private void SendPeople()
    {
        foreach (var dock in _docks)
        {
            if (dock.IsSite || dock.Removed || dock.Demolishing) continue;
            if ((dock.Expedition is { Phase: ExpeditionPhase.Ready } || dock.Passengers.Count > 0)
                && NearestIdleBoat(dock, SettlerKind.Ferry) is { } ferry)
            {
                ref var boat = ref _settlers[ferry];
                boat.Source = dock.Id;
                if (!TryStartWalk(ferry, ref boat, dock.Berth, SettlerTask.ToLoad)) BecomeIdleBoat(ref boat);
            }
            var region = _regions.RegionOf(dock.Tile);
            var sites = _sites.Where(b => b.Player == dock.Player && !b.Demolishing && _regions.RegionOf(b.Tile) == region).ToList();
            foreach (var kind in (ReadOnlySpan<SettlerKind>)[SettlerKind.Carrier, SettlerKind.Builder, SettlerKind.Digger])
            {
                if (dock.PeopleIncoming[PeopleIndex(kind)] > 0) continue;
                var wanted = kind switch
                {
                    SettlerKind.Builder => sites.Count > 0,
                    SettlerKind.Digger => sites.Any(b => b.IsLevelling),
                    _ => true,
                };
                if (!wanted || HasPeople(dock.Player, kind, region)) continue;
                CallAcross(dock, kind, region);
            }
        }
    }

    /// <summary>Whether the player has anyone of a kind on the land of a region, at work or not.</summary>
    private bool HasPeople(int player, SettlerKind kind, int region)
    {
        for (var id = 0; id < _settlerCount; id++)
            if (_settlers[id] is { Dead: false } s && s.Kind == kind && s.Player == player
                && _regions.RegionOf(s.Tile) == region) return true;
        return false;
    }

    /// <summary>
    /// Calls the idle person of a kind nearest one of the player's other docks on the same water to
    /// walk there and take a ferry to <paramref name="dock"/>; the first dock with anyone to send,
    /// in dock order, sends him.
    /// </summary>
    private void CallAcross(Building dock, SettlerKind kind, int region)
    {
        var sea = _water.RegionOf(dock.Berth);
        foreach (var from in _docks)
        {
            if (from == dock || from.Player != dock.Player || from.IsSite || from.Removed || from.Demolishing
                || _water.RegionOf(from.Berth) != sea) continue;
            var land = _regions.RegionOf(from.Tile);
            if (land == 0 || land == region) continue;
            var person = NearestFree(dock.Player, kind, from.Tile);
            if (person < 0) continue;
            ref var passenger = ref _settlers[person];
            passenger.Destination = from.Id;
            passenger.ExportTo = dock.Id;
            if (TryStartWalk(person, ref passenger, from.Tile, SettlerTask.ToFerry))
                dock.PeopleIncoming[PeopleIndex(kind)]++;
            else LandAsBefore(person, ref passenger);
            return;
        }
    }

    /// <summary>
    /// Where boats bring goods for land with no dock of the player's: the water beside that land
    /// nearest the tile, within 32, kept for the land once found while it still lies beside it.
    /// </summary>
    private HexCoord? Landing(int player, int region, HexCoord tile)
    {
        var regions = CarrierRegions;
        bool Beside(HexCoord water)
        {
            if (!_map.Contains(water) || _water.RegionOf(water) == 0) return false;
            foreach (var direction in HexDirections.All)
                if (regions.RegionOf(water.Neighbor(direction)) == region) return true;
            return false;
        }
        if (_landings.TryGetValue((player, region), out var kept) && Beside(kept)) return kept;
        for (var ring = 1; ring <= 32; ring++)
            foreach (var water in Ring(tile, ring))
                if (Beside(water))
                {
                    _landings[(player, region)] = water;
                    return water;
                }
        return null;
    }
}
