using System.Linq;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

public sealed partial class World
{
    CommandOutcome UnloadFerry(PlayerCommand command)
    {
        // Only a single selected ferry owned by the issuing player can unload.
        if (!CommandedFerry(command, out int id))
            return CommandOutcome.NotAllowed;
        ref Settler s = ref _settlers[id];
        // A ferry still under way keeps its crew aboard, and a ferry with no crew list or an empty
        // one has nothing to put ashore.
        if (s.State == SettlerState.Walking || !_aboard.TryGetValue(id, out var crew) || crew.Count == 0)
            return CommandOutcome.NotAllowed;
        HexCoord tile = s.Tile;
        // close by, on passable open ground with no building standing on it
        List<HexCoord> candidates = new();
        // The search stops at ring 4, or as soon as there are as many hexes as passengers, so a
        // large crew on a cramped shore may leave some aboard.
        for (int ring = 1; ring <= 4 && candidates.Count < crew.Count; ring++)
            for (int dy = -ring; dy <= ring; dy++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    var t = tile + new HexCoord(dx, dy);
                    // Only hexes exactly on the current ring pass, so the square dx/dy sweep
                    // visits each hex once per ring; region 0 is treated as no walkable land.
                    if (HexCoord.Distance(tile, t) == ring && _map.Contains(t) && _map.IsPassable(t)
                        && _obstacles.IsBlocked(t) is false && _regions.RegionOf(t) > 0 && OccupiedByOthers(t) is false)
                        candidates.Add(t);
                }
        if (candidates.Count == 0) return CommandOutcome.BlockedTile;
        // Sorting by distance, then row, then column gives every peer the same landing order,
        // whatever order the rings were swept in.
        candidates = candidates.OrderBy(t => HexCoord.Distance(tile, t)).ThenBy(t => t.Y).ThenBy(t => t.X).ToList();
        int next = 0;
        // The crew is copied first because passengers are removed from it inside the loop.
        foreach (int passenger in crew.ToList())
        {
            // When the free hexes run out, the rest stay aboard and the ferry keeps its crew
            // entry.
            if (next >= candidates.Count) break;
            ref Settler p = ref _settlers[passenger];
            // A dead passenger is still taken off the list but uses up no landing hex.
            crew.Remove(passenger);
            if (p.Dead) continue;
            Teleport(passenger, ref p, candidates[next++]);
            p.State = SettlerState.Idle;
            p.Task = SettlerTask.None;
            if (MilitaryRules.IsSoldier(p.Kind))
            {
                // Soldiers go straight into field duty; everyone else sleeps until some other step
                // wakes them.
                p.Field = true;
                BecomeFieldSoldier(passenger, ref p);
            }
            else p.WakeTick = int.MaxValue;
        }
        // The aboard entry is dropped only once nobody is left, so a later unload can land the
        // remainder.
        if (crew.Count == 0) _aboard.Remove(id);
        if (s.Kind == SettlerKind.Warship) LoadChanged(id, in s);
        return CommandOutcome.Accepted;
    }
    /// <summary>
    /// Any nonzero building index at the hex counts as occupied, whoever owns it.
    /// </summary>
    bool OccupiedByOthers(HexCoord tile) => _buildingAt[_map.IndexOf(tile)] != 0;

    /// <summary>The player's soldiers standing idle by a ferry go aboard, as many as it lifts.
    /// <c>SettlerIds</c> is the ferry.</summary>
    CommandOutcome LoadFerry(PlayerCommand command)
    {
        if (!CommandedFerry(command, out int id))
            return CommandOutcome.NotAllowed;
        ref Settler s = ref _settlers[id];
        // A ferry under way takes nobody on.
        if (s.State == SettlerState.Walking) return CommandOutcome.NotReady;
        if (!_aboard.TryGetValue(id, out var crew)) crew = new List<int>();
        int before = crew.Count;
        // Soldiers board in id order, so every peer fills the ferry with the same men.
        for (int i = 0; i < _settlerCount && crew.Count < FerryCapacity; i++)
        {
            ref Settler p = ref _settlers[i];
            if (p.Dead || p.Player != command.Player || !MilitaryRules.IsSoldier(p.Kind) || p.Home >= 0
                || p.State != SettlerState.Idle || p.Task == SettlerTask.Aboard
                || HexCoord.Distance(p.Tile, s.Tile) > DockRules.LoadReach) continue;
            _freeSoldiers[FreeIndex(p.Player, p.Kind)].RemoveIfPresent(i);
            _soldiersAt[p.Player].RemoveIfPresent(i);
            p.Foe = -1;
            WaitAboard(ref p);
            crew.Add(i);
        }
        if (crew.Count == before) return CommandOutcome.NotReady;
        _aboard[id] = crew;
        LoadChanged(id, in s);
        return CommandOutcome.Accepted;
    }

    /// <summary>A ferry or warship that takes the player's orders: afloat, and on no errand of a dock's.</summary>
    /// <summary>Whether the command names one orderable ferry of the issuing player's; the unsigned
    /// cast folds the negative-id and too-large-id checks into one comparison.</summary>
    bool CommandedFerry(PlayerCommand command, out int id)
    {
        id = command.SettlerIds is { Length: 1 } selection ? selection[0] : -1;
        return (uint)id < (uint)_settlerCount && _settlers[id].Player == command.Player && OrderableFerry(id);
    }

    bool OrderableFerry(int id) =>
        _settlers[id] is { Dead: false, Kind: SettlerKind.Ferry or SettlerKind.Warship, Source: < 0, Destination: < 0 };

    /// <summary>Sends a ferry or warship to the water nearest the tile; with no water of its own there
    /// it stays where it is.</summary>
    void SailFerry(int id, HexCoord tile)
    {
        if (NearestWater(_settlers[id].Tile, tile) is not { } water) return;
        _settlers[id].OrderedTo = water;
        Sail(id, water);
    }

    /// <summary>A boat with nothing more to do lies where it is until its dock or its player gives it work.</summary>
    static void BecomeIdleBoat(ref Settler s)
    {
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        s.Source = -1;
        s.Destination = -1;
        s.WakeTick = int.MaxValue;
    }

    /// <summary>Someone waiting at a dock or sitting in a boat: never woken by time while aboard.</summary>
    void WaitAboard(ref Settler s)
    {
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.Aboard;
        s.WakeTick = Tick + AboardTicks;
    }

    /// <summary>Sets a settler straight down on a tile, as a boat puts him ashore; the move goes out as a
    /// walk of no steps.</summary>
    void Teleport(int id, ref Settler s, HexCoord tile)
    {
        var from = s.Tile;
        s.Tile = tile;
        if (Sectors.Of(from) != Sectors.Of(tile))
            _events.Add(new WorldEvent { Kind = WorldEventKind.SectorCrossed, Entity = id, Tile = tile, PreviousTile = from });
        _events.Add(new WorldEvent { Kind = WorldEventKind.Walk, Entity = id, Tile = tile, Task = s.Task, PathStart = _eventPaths.Count, PathLength = 0 });
    }

    /// <summary>Someone put ashore, or called to the boats and not taken, goes back to being what he was
    /// before.</summary>
    void LandAsBefore(int id, ref Settler s)
    {
        s.Destination = -1;
        s.ExportTo = -1;
        AfterStepOut(id, ref s);
    }

    /// <summary>Lays goods come over the water in a pile of the player's on the nearest spot within the
    /// radius, on the land the tile is on, that takes one and is not another player's ground; with
    /// none, they are lost.</summary>
    void DropAshore(int player, HexCoord tile, Good good, int count, int radius)
    {
        int land = _regions.RegionOf(tile);
        for (int ring = 0; ring <= radius; ring++)
            foreach (HexCoord spot in Ring(tile, ring))
            {
                if (!_map.Contains(spot) || _regions.RegionOf(spot) != land || OwnerOf(spot) is var owner && owner >= 0 && owner != player
                    || CheckBuildSite(spot, BuildingType.Pile, default, 0) != CommandOutcome.Accepted) continue;
                var pile = AddBuilding(player, BuildingType.Pile, spot, BuildingStage.Finished, 0);
                for (int i = 0; i < count; i++) pile.AddInput(good);
                UpdateSupplier(pile);
                return;
            }
    }

    /// <summary>The slot of a kind in a dock's people counts, in the order the kinds that cross come:
    /// carriers, builders, diggers.</summary>
    static int PeopleIndex(SettlerKind kind) => kind switch
    {
        SettlerKind.Builder => 1,
        SettlerKind.Digger => 2,
        _ => 0,
    };

    /// <summary>The town sends its dock out to the chosen anchorage. <c>SettlerIds</c> is the hex,
    /// by axial coordinates.</summary>
    CommandOutcome StartExpedition(PlayerCommand command)
    {
        Building? dock = OwnBuildingAt(command.Player, command.Tile);
        if (dock is not { IsSite: false, Type: BuildingType.Dock } || dock.Demolishing) return CommandOutcome.NoBuilding;
        // A dock runs one expedition at a time: none being gathered here and none of its own
        // already at sea.
        if (dock.Expedition is not null || _expeditionsAfloat.Values.Any(e => e.Home == dock.Id)) return CommandOutcome.NotAllowed;
        // The two selection values are read as the target's X and Y, not as settler ids.
        if (command.SettlerIds is not { Length: 2 } target
                || _map.Contains(new HexCoord(target[0], target[1])) is false) return CommandOutcome.OutOfBounds;
        HexCoord destination = new(target[0], target[1]);
        // the water nearest to where the player pointed, on the dock's own water
        int region = _water.RegionOf(dock.Berth);
        HexCoord? landing = null;
        // The search widens to ring 8 and stops at the first ring holding reachable water; within
        // that ring the lowest row, then column, wins, so every peer picks the same hex.
        for (int ring = 0; ring <= 8 && landing is null; ring++)
            for (int dy = -ring; dy <= ring; dy++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    var t = destination + new HexCoord(dx, dy);
                    if (HexCoord.Distance(destination, t) == ring && _map.Contains(t) && _water.RegionOf(t) == region
                        && (landing is null || (t.Y, t.X).CompareTo((landing.Value.Y, landing.Value.X)) < 0))
                        landing = t;
                }
        if (landing is null) return CommandOutcome.BlockedTile;
        dock.Expedition = new Expedition(destination, landing.Value);
        // Setting the request tick to now lets the dock begin asking for goods at once.
        dock.NextRequestTick = Tick;
        MarkChanged(dock);
        return CommandOutcome.Accepted;
    }

    /// <summary>Calls each gathering dock's crew in; the expedition is boarded once the goods are in
    /// and all seven of the crew have come.</summary>
    void GatherExpeditions()
    {
        foreach (Building dock in _docks)
        {
            var expedition = dock.Expedition;
            if (expedition is not { Phase: ExpeditionPhase.Gathering }) continue;
            // A dock gone or being pulled down drops its expedition while still gathering.
            if (dock.Removed || dock.Demolishing) { dock.Expedition = null; continue; }
            CallForExpedition(dock, expedition, SettlerKind.Builder, DockRules.ExpeditionBuilders);
            CallForExpedition(dock, expedition, SettlerKind.Digger, DockRules.ExpeditionDiggers);
            CallForExpedition(dock, expedition, SettlerKind.Carrier, DockRules.ExpeditionCarriers);
            // Crew of seven is 2 builders, 1 digger and 4 carriers; boarding waits until every
            // expedition good is in at its faction's amount as well.
            if (DockRules.ExpeditionKinds.All(g => dock.Input(g) >= DockRules.ExpeditionGoods(g, dock.Faction))
                    && expedition.Crew.Count == 7)
            {
                expedition.Phase = ExpeditionPhase.Ready;
                MarkChanged(dock);
            }
        }
    }
    void CallForExpedition(Building dock, Expedition expedition, SettlerKind kind, int wanted)
    {
        int index = PeopleIndex(kind);
        // Called counts people sent for, not people arrived, so each kind is asked for only up to
        // its wanted number.
        if (expedition.Called[index] >= wanted) return;
        int passerby = NearestFree(dock.Player, kind, dock.Tile);
        // nobody free to come
        if (passerby < 0) return;
        ref Settler person = ref _settlers[passerby];
        person.Destination = dock.Id;
        person.ExportTo = dock.Id;
        if (TryStartWalk(passerby, ref person, dock.Tile, SettlerTask.ToFerry))
        {
            expedition.Called[index]++;
        }
        else
        {
            // The walk could not start, so both links to the dock are undone before he goes back
            // to what he was.
            person.ExportTo = -1;
            person.Destination = -1;
            LandAsBefore(passerby, ref person);
        }
    }
    /// <summary>The player's free person of a kind nearest a tile on its land, taken out of the idle
    /// carriers if he is one; -1 when nobody is free.</summary>
    int NearestFree(int player, SettlerKind kind, HexCoord tile)
    {
        int passerby = -1;
        if (kind == SettlerKind.Carrier)
        {
            int region = CarrierRegions.RegionOf(tile);
            // Region 0 means the dock is not on any carrier network, so no carrier is sought.
            if (region != 0) passerby = _idleCarriers[player].FindNearest(tile, int.MaxValue, CarrierRegions, region);
            // The carrier leaves the idle pool before walking, so no other job can claim him too.
            if (passerby >= 0) _idleCarriers[player].Remove(passerby);
        }
        else
        {
            int region = _regions.RegionOf(tile);
            int best = int.MaxValue;
            for (int i = 0; i < _settlerCount; i++)
            {
                ref Settler s = ref _settlers[i];
                // Only idle, homeless, unbound settlers of the right kind on the dock's own land
                // are called; the nearest wins, the lowest index on ties.
                if (!s.Dead && s.Kind == kind && s.Player == player && s.State == SettlerState.Idle
                        && s.Destination < 0 && s.Home < 0 && _regions.RegionOf(s.Tile) == region
                        && HexCoord.Distance(s.Tile, tile) is var d && d < best) { best = d; passerby = i; }
            }
        }
        return passerby;
    }
    void SailExpedition(int id, ref Settler s, Building dock, Expedition expedition)
    {
        s.Destination = dock.Id;
        // If the boat cannot reach the landing water, nothing is taken from the dock and the
        // expedition stays as it is.
        if (!TryStartWalk(id, ref s, expedition.Landing, SettlerTask.Ship))
        {
            s.Destination = -1;
            BecomeIdleBoat(ref s);
            return;
        }
        // Cargo is indexed by good number, which PostOffer also limits to below 36.
        int[] cargo = new int[Rules.GoodCount];
        foreach (Settlings.Shared.Game.Good g in DockRules.ExpeditionKinds)
        {
            int amount = DockRules.ExpeditionGoods(g, dock.Faction);
            // Goods leave the dock one unit at a time, as many as the faction's expedition needs.
            for (int i = 0; i < amount; i++) dock.TakeInput(g);
            cargo[(int)g] = amount;
        }
        // The crew list is copied, so the boat holds its own passenger list once the dock's
        // expedition is cleared.
        _aboard[id] = expedition.Crew.ToList();
        _expeditionsAfloat[id] = (dock.Player, dock.Id, expedition.Target, cargo);
        expedition.Phase = ExpeditionPhase.Afloat;
        dock.Expedition = null;
        MarkChanged(dock);
    }
    void LandExpedition(int id, ref Settler s, (int Player, int HomeId, HexCoord Target, int[] Cargo) expedition)
    {
        HexCoord ferry = s.Tile;
        HexCoord? shore = null;
        // The nearest land within four rings is chosen, lowest row, then column, within a ring;
        // occupied hexes are allowed here, unlike a plain unload.
        for (int ring = 1; ring <= 4 && shore is null; ring++)
            for (int dy = -ring; dy <= ring; dy++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    var t = ferry + new HexCoord(dx, dy);
                    if (HexCoord.Distance(ferry, t) == ring && _map.Contains(t) && _map.IsPassable(t)
                        && _obstacles.IsBlocked(t) is false && _regions.RegionOf(t) > 0
                        && (shore is null || (t.Y, t.X).CompareTo((shore.Value.Y, shore.Value.X)) < 0)) shore = t;
                }
        // A ferry with no crew entry still lands its cargo and turns into an idle boat.
        _aboard.Remove(id, out var crew);
        crew ??= new List<int>();
        // a crew that cannot put ashore goes back to its dock
        if (shore is not HexCoord ashore)
        {
            foreach (int passenger in crew)
            {
                ref Settler ps = ref _settlers[passenger];
                // With no shore in reach the crew is put back at its home dock; the cargo is not
                // returned.
                Teleport(passenger, ref ps, _buildings[expedition.HomeId].Tile);
                LandAsBefore(passenger, ref ps);
            }
            BecomeIdleBoat(ref s);
            return;
        }
        // the free ground around the landing becomes the player's, so the men land under their own border
        if (_territory is not null)
            for (int dy = -DockRules.ExpeditionStake; dy <= DockRules.ExpeditionStake; dy++)
                for (int dx = -DockRules.ExpeditionStake; dx <= DockRules.ExpeditionStake; dx++)
                {
                    var t = ashore + new HexCoord(dx, dy);
                    // Only unowned hexes within five of the landing are staked; territory changes
                    // are applied after each hex that was actually staked.
                    if (HexCoord.Distance(ashore, t) <= DockRules.ExpeditionStake && _map.Contains(t)
                            && _territory.OwnerOf(t) == -1 && _territory.Stake(t, expedition.Player))
                        ApplyTerritoryChanges();
                }
        List<HexCoord> around = new();
        // If no free hex is found around the landing, everyone lands on the shore hex itself.
        for (int ring = 0; ring <= 5 && around.Count < crew.Count; ring++)
            for (int dy = -ring; dy <= ring; dy++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    var t = ashore + new HexCoord(dx, dy);
                    if (HexCoord.Distance(ashore, t) == ring && _map.Contains(t) && _map.IsPassable(t)
                        && _obstacles.IsBlocked(t) is false && _regions.RegionOf(t) == _regions.RegionOf(ashore))
                        around.Add(t);
                }
        int foundings = 0, landed = 0;
        foreach (int passenger in crew)
        {
            ref Settler ps = ref _settlers[passenger];
            if (ps.Dead) continue;
            ps.ExportTo = -1;
            // Passengers cycle through the free hexes, so a crew bigger than the hexes found
            // shares them.
            Teleport(passenger, ref ps, around.Count > 0 ? around[landed++ % around.Count] : ashore);
            // the first carriers land as pioneers, with the lumber to build the free post with
            if (ps.Kind == SettlerKind.Carrier && foundings < DockRules.ExpeditionPioneers && expedition.Cargo[(int)Settlings.Shared.Game.Good.Plank] > 0)
            {
                expedition.Cargo[(int)Settlings.Shared.Game.Good.Plank]--;
                foundings++;
                ps.Kind = SettlerKind.Pioneer;
                _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = passenger, Tile = ps.Tile, SettlerKind = ps.Kind, Home = -1 });
                PickUp(passenger, ref ps, Settlings.Shared.Game.Good.Plank);
                ps.State = SettlerState.Idle;
                ps.Task = SettlerTask.None;
                ps.WakeTick = int.MaxValue;
                SendPioneer(passenger, ref ps, Inland(ashore, ferry, expedition.Target));
            }
            else LandAsBefore(passenger, ref ps);
        }
        // what the crew ferried over is laid where they land
        for (int good = 0; good < expedition.Cargo.Length; good++)
            for (int amount = expedition.Cargo[good]; amount > 0; amount -= 8)
                DropAshore(expedition.Player, ashore, (Settlings.Shared.Game.Good)(byte)good, Math.Min(8, amount), 5);
        BecomeIdleBoat(ref s);
    }
    /// <summary>Where a pioneer heads: the hex the player picked if it lies beyond the shore, else a hex
    /// further inland, away from the ferry.</summary>
    HexCoord Inland(HexCoord shore, HexCoord ferry, HexCoord picked)
    {
        int region = _regions.RegionOf(shore);
        // The picked hex is used only if it lies on the shore's own land and more than one hex
        // from the shore.
        if (_map.Contains(picked) && _map.IsPassable(picked) && _regions.RegionOf(picked) == region
            && HexCoord.Distance(shore, picked) > 1) return picked;
        // The step from ferry to shore, pushed 4, then 3, then 2 more times, points away from the
        // water.
        HexCoord direction = new HexCoord(shore.X - ferry.X, shore.Y - ferry.Y);
        for (int step = 4; step >= 2; step--)
        {
            var t = shore + new HexCoord(direction.X * step, direction.Y * step);
            if (_map.Contains(t) && _map.IsPassable(t) && _regions.RegionOf(t) == region) return t;
        }
        // With no better hex, a fixed offset from the shore is returned without checking it.
        return shore + new HexCoord(2, 2);
    }

    int FindQuarry(int self, Building home)
    {
        var centre = home.WorkAreaCenter;
        int radius = WorkAreas.Radius(home.Type);
        Beast? hunts = ProductionRules.For(home.Type).Beast;
        int region = _regions.RegionOf(home.Tile);
        // One beast is one man's catch: another hunter already heading this way is not chased too,
        // so two posts that both reach a woolly come home with one each instead of fighting over it.
        HashSet<int>? claimed = null;
        for (int i = 0; i < _settlerCount; i++)
            if (i != self)
            {
                Settler other = _settlers[i];
                // Only hunters actively tracking or shooting hold a claim; one who has finished or
                // given up frees the beast.
                if (other.Kind == SettlerKind.Hunter && other.Foe >= 0
                        && other.Task is SettlerTask.Aim or SettlerTask.ToHunt) (claimed ??= new()).Add(other.Foe);
            }
        int best = -1;
        (int RivalTerritory, int Distance, int Id) chosen = (int.MaxValue, int.MaxValue, int.MaxValue);
        for (int i = 0; i < _settlerCount; i++)
        {
            ref Settler s = ref _settlers[i];
            if (hunts is null || BeastRules.BeastOf(s.Kind) != hunts || s.Dead
                || HexCoord.Distance(centre, s.Tile) > radius || claimed?.Contains(i) == true) continue;
            // Never onto another player's ground, and never across water.
            int owner = OwnerOf(s.Tile);
            if (owner >= 0 && owner != home.Player) continue;
            if (_regions.RegionOf(s.Tile) != region) continue;
            // Foreign ground counts against a quarry only when there is ground to count.
            (int, int, int) candidate = (owner != home.Player && _territory != null ? 1 : 0, HexCoord.Distance(home.Tile, s.Tile), i);
            if (candidate.CompareTo(chosen) < 0) { chosen = candidate; best = i; }
        }
        return best;
    }

    /// <summary>Whether the post's game range holds a beast it could bring down, claimed or not.</summary>
    bool GameInReach(Building home)
    {
        var centre = home.WorkAreaCenter;
        int radius = WorkAreas.Radius(home.Type);
        Beast? hunts = ProductionRules.For(home.Type).Beast;
        for (int i = 0; i < _settlerCount; i++)
            if (hunts is not null && BeastRules.BeastOf(_settlers[i].Kind) == hunts && !_settlers[i].Dead
                && HexCoord.Distance(centre, _settlers[i].Tile) <= radius) return true;
        return false;
    }

    bool TryGoHunt(int id, ref Settler s, Building home)
    {
        int foe = FindQuarry(id, home);
        if (foe < 0) return false;
        s.Foe = foe;
        // Three follow-ups are allowed before the hunter gives up on a beast that keeps moving.
        s.HuntTries = Wildlife.HuntTries;
        return Follow(id, ref s);
    }
    /// <summary>Step toward where the quarry is, or shoot if it has come within range.</summary>
    bool Follow(int id, ref Settler s)
    {
        HexCoord prey = _settlers[s.Foe].Tile;
        // Within 4 hexes he shoots from where he stands; the walk below also stops 4 short.
        if (HexCoord.Distance(s.Tile, prey) <= Wildlife.HuntReach)
        {
            StartWork(id, ref s, 42, SettlerTask.Aim);
            return true;
        }
        s.Target = prey;
        if (TryStartWalk(id, ref s, prey, SettlerTask.ToHunt, Wildlife.HuntReach))
            return true;
        // No way: it is behind water or walled in. Give it up and do something else this pass.
        s.Foe = -1;
        return false;
    }
    void ArriveToHunt(int id, ref Settler s)
    {
        // Something else shot it on the way, or it went into cover.
        if (s.Foe < 0 || _settlers[s.Foe].Dead) { GiveUpHunt(id, ref s); return; }
        if (HexCoord.Distance(s.Tile, _settlers[s.Foe].Tile) <= Wildlife.HuntReach)
            StartWork(id, ref s, 42, SettlerTask.Aim);
        else if (s.HuntTries-- <= 0 || !Follow(id, ref s)) GiveUpHunt(id, ref s);
    }
    void Shoot(int id, ref Settler s)
    {
        int foe = s.Foe;
        if (foe < 0 || _settlers[foe].Dead) { GiveUpHunt(id, ref s); return; }
        // It can move away between the last look and the shot leaving the gun.
        if (HexCoord.Distance(s.Tile, _settlers[foe].Tile) > 5)
        {
            s.State = SettlerState.Idle;
            if (s.HuntTries-- <= 0 || !Follow(id, ref s)) GiveUpHunt(id, ref s);
            return;
        }
        HexCoord prey = _settlers[foe].Tile;
        Kill(foe, ref _settlers[foe]);
        s.Foe = -1;
        s.State = SettlerState.Idle;
        // He walks over to butcher it where it fell.
        s.Target = prey;
        if (!TryStartWalk(id, ref s, prey, SettlerTask.ToKill)) GiveUpHunt(id, ref s);
    }
    void TakeKill(int id, ref Settler s, Building home)
    {
        PickUp(id, ref s, ProductionRules.For(home.Type).Output!.Value);
        if (!TryStartWalk(id, ref s, home.Tile, SettlerTask.CarryHome)) BecomeIdle(id, ref s, rest: false);
    }
    /// <summary>A hunt given up: back home empty-handed, or idle where he stands.</summary>
    void GiveUpHunt(int id, ref Settler s)
    {
        s.Foe = -1;
        // A hunter already walking is idled in place rather than sent on a second walk.
        if (s.State == SettlerState.Walking || !TryStartWalk(id, ref s, _buildings[s.Home].Tile, SettlerTask.ToHome))
            BecomeIdle(id, ref s, rest: true);
    }

    public IReadOnlyList<Agreement> Agreements => _agreements;
    CommandOutcome PostOffer(in PlayerCommand command)
    {
        int giver = command.Player, receiver = command.Count;
        // Receiver 255 means an offer open to everyone; ranges are good below 36, amount 1 to 8,
        // batches up to 99, keep-above up to 999, interval up to 3600 and an optional return good
        // and amount.
        if ((!IsOtherPlayer(giver, receiver) && receiver != TradeRules.AnyPlayer) || command.SettlerIds is not { Length: 5 or 7 } args
            || args[0] is < 0 or >= Rules.GoodCount || args[1] is < 1 or > TradeRules.PackSize
            || args[2] is < 0 or > TradeRules.MaxBatches || args[3] is < 0 or > TradeRules.MaxKeepAbove || args[4] is < 0 or > TradeRules.MaxIntervalSeconds
            || (args.Length == 7 && (args[5] is < 0 or >= Rules.GoodCount || args[6] is < 1 or > TradeRules.PackSize)))
            return CommandOutcome.NotAllowed;
        // A player can have no more than 16 agreements at once, counting ones still open.
        if (_agreements.Count(a => a.Giver == giver) >= TradeRules.MaxAgreements) return CommandOutcome.NotAllowed;
        if (receiver != TradeRules.AnyPlayer)
        {
            if (AtWar(giver, receiver)) return CommandOutcome.NotAtWar;
            if (_status[receiver] == PlayerStatus.Defeated) return CommandOutcome.NotAllowed;
        }
        Agreement agreement = new()
        {
            Id = _nextAgreementId++,
            Giver = giver,
            Receiver = receiver,
            Good = (Settlings.Shared.Game.Good)args[0],
            Amount = args[1],
            Batches = args[2],
            KeepAbove = args[3],
            IntervalTicks = args[4] * Rules.TicksPerSecond,
            ReturnGood = args.Length == 7 ? (Settlings.Shared.Game.Good)args[5] : Settlings.Shared.Game.Good.Grain,
            ReturnAmount = args.Length == 7 ? args[6] : 0,
            NextTick = Tick,
        };
        // Swaps and offers to everyone wait for someone to take them up; other gifts run at once.
        agreement.Open = agreement.IsSwap || receiver == TradeRules.AnyPlayer;
        _agreements.Add(agreement);
        Announce(agreement);
        return CommandOutcome.Accepted;
    }
    CommandOutcome AcceptOffer(int player, int id)
    {
        // an opening can be taken up by any player but its giver
        var agreement = _agreements.Find(a => a.Id == id && a.Open && a.Giver != player
            && (a.Receiver == player || a.Receiver == TradeRules.AnyPlayer));
        if (agreement is null) return CommandOutcome.NoAgreement;
        if (AtWar(player, agreement.Giver)) return CommandOutcome.NotAtWar;
        // Announcing both before and after reaches the former audience and the new receiver; an
        // offer to everyone first notifies every player.
        Announce(agreement);
        agreement.Receiver = player;
        agreement.Open = false;
        agreement.NextTick = Tick;
        Announce(agreement);
        return CommandOutcome.Accepted;
    }
    CommandOutcome CancelAgreement(int player, int id)
    {
        int index = _agreements.FindIndex(a => a.Id == id && (a.Giver == player || a.Receiver == player));
        if (index < 0) return CommandOutcome.NoAgreement;
        EndAgreement(index);
        return CommandOutcome.Accepted;
    }
    void Announce(Agreement agreement)
    {
        if (agreement.Receiver == TradeRules.AnyPlayer)
        { for (int p = 0; p < PlayerCount; p++) AgreementsChanged(p); return; }
        AgreementsChanged(agreement.Giver);
        AgreementsChanged(agreement.Receiver);
    }
    void EndAgreement(int index)
    {
        var agreement = _agreements[index];
        _agreements.RemoveAt(index);
        Announce(agreement);
    }
    /// <summary>Ends a player's business with one other player, or with everyone.</summary>
    void EndAgreements(int player, int other = -1)
    {
        // Walking backward keeps the indexes valid while entries are removed.
        for (int i = _agreements.Count - 1; i >= 0; i--)
        {
            var agreement = _agreements[i];
            if (other < 0
                ? agreement.Giver == player || agreement.Receiver == player
                : agreement.Giver == player && agreement.Receiver == other || agreement.Giver == other && agreement.Receiver == player)
                EndAgreement(i);
        }
    }
    void AgreementsChanged(int player)
    {
        // The table is rebuilt whenever the player count changes, filled with -1 so no player
        // counts as already told.
        if (_agreementsChangedTick.Length != PlayerCount)
        {
            _agreementsChangedTick = new int[PlayerCount];
            Array.Fill(_agreementsChangedTick, -1);
        }
        // One event per player per tick, however many agreements changed.
        if (_agreementsChangedTick[player] == Tick) return;
        _agreementsChangedTick[player] = Tick;
        _events.Add(new WorldEvent { Kind = WorldEventKind.AgreementsChanged, Entity = -1, Player = player });
    }

    CommandOutcome ExpandPost(int player, HexCoord tile, BuildingType type)
    {
        Building? post = OwnBuildingAt(player, tile);
        if (post is not { Type: BuildingType.TradePost, IsSite: false, Demolishing: false })
            return CommandOutcome.NoBuilding;
        if (BuildingRules.IsExpansion(type) is false) return CommandOutcome.NotAllowed;
        // one of each kind, finished or still going up
        if ((post.Expansions & BuildingRules.ExpansionFlag(type)) != 0
            || post.ExpansionSites.Exists(e => e.Type == type))
            return CommandOutcome.NotAllowed;
        Building addition = _buildings[PlaceSite(player, type, post.Tile, post.Turn)];
        addition.Expands = post.Id;
        post.ExpansionSites.Add(addition);
        return CommandOutcome.Accepted;
    }
    /// <summary>An expansion's raising overwrites its parent's building in place, the parent keeps its id,
    /// its inhabitants and the settlers addressing it; the addition itself has no body of its own.</summary>
    void FinishExpansion(Building site)
    {
        Building parent = _buildings[site.Expands];
        // The site is removed before the parent is expanded, so it is not counted as a site any
        // longer.
        site.Removed = true;
        _sites.Remove(site);
        parent.ExpansionSites.Remove(site);
        _events.Add(new WorldEvent { Kind = WorldEventKind.BuildingRemoved, Entity = site.Id, Tile = site.Tile, Player = site.Player, BuildingType = site.Type });
        Expand(parent, site.Type);
    }
    /// <summary>A post already standing in a save gains an addition: the loader's way in.</summary>
    public void AddExpansion(int postId, BuildingType type)
    {
        Building post = _buildings[postId];
        if (post.Type != BuildingType.TradePost || post.IsSite || BuildingRules.IsExpansion(type) is false)
            throw new ArgumentException("Only a finished trade post takes an expansion.");
        Expand(post, type);
    }
}
