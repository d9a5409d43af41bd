using Settlings.Shared.Grid;
using Settlings.Shared.Game;
using Settlings.Sim.Pathfinding;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Settlings.Sim;

public sealed partial class World {
    /// <summary>Whether a building may be raised at a tile, and why not.</summary>
    CommandOutcome CheckBuildSite(HexCoord tile, BuildingType type, Faction faction, int turn = 0) {
        if (!_map.Contains(tile))
            return CommandOutcome.OutOfBounds;
        // The footprint is made a set so a tile listed twice is checked only once.
        var wanted = BuildingRules.Footprint(type, faction, tile, turn).ToHashSet();
        foreach (var t in wanted) {
            if (!_map.Contains(t)) return CommandOutcome.BlockedTile;
            var i = _map.IndexOf(t);
            // Any building, tree, rock, ripe crop or reservation on a footprint tile blocks the
            // site; a zero tick or zero id means the tile is empty of that thing.
            if (!BuildingRules.CanStandOn(type, _map.TerrainAt(i)) || _footprintAt[i] != 0
                || _treeMatureTick[i] != 0
                || _rockAt[i] != 0 || _cropRipeTick[i] != 0 || _reserved[i])
                return CommandOutcome.BlockedTile;
        }
        // A fishing shop works out of the water, so its door must be on land at
        // a berth it can put off from.
        if (type == BuildingType.Dock && (!DockRules.DoorOnShore(_map, tile)
            || DockRules.Berth(_map, tile, faction, turn) is null))
            return CommandOutcome.NoBerth;
        // Only the solid body is weighed against how walking can still thread
        // around the buildings.
        var body = BuildingRules.SolidBody(type, faction, tile, turn).ToHashSet();
        // The check treats the new body as already built, on top of every body standing now, so no
        // building may close off the last way around.
        bool BodyBlocked(HexCoord t)
            => _bodyAt[_map.IndexOf(t)] || body.Contains(t);
        if (!BuildingRules.HasWayOut(_map, tile, BodyBlocked))
            return CommandOutcome.BlockedTile;
        // Ground fixed by paths is compared here with -1, so no building is exempt while the slope
        // is weighed.
        return Levelling.IsGentleEnough(_map, type, faction, tile, turn,
            t => FixedGround(t, -1)) ? CommandOutcome.Accepted : CommandOutcome.TooSteep;
    }

    /// <summary>Whether the player's own ground would be under every tile the
    /// footprint covers.</summary>
    bool OwnsFootprint(int player, BuildingType type, HexCoord tile, int turn)
        => _territory is null || BuildingRules.Footprint(type, _factions[player], tile, turn)
            .All(t => _territory.OwnerOf(t) == player);

    /// <summary>Put down a finished building, levelling the ground it stands on
    /// where no path runs and providing its worker.</summary>
    int PlaceFinished(int player, BuildingType type, HexCoord tile, int turn = 0) {
        var building = AddBuilding(player, type, tile, BuildingStage.Finished, turn);
        var footprint = building.Footprint.ToList();
        // Ground is only levelled when no path crosses the footprint, so a path's altitude is
        // never changed by a building placed on it.
        if (Levelling.NeedsLevelling(type)
            && footprint.All(t => _pathUse[_map.IndexOf(t)] == 0)) {
            var target = Levelling.Target(_map, type, building.Faction, tile, turn);
            foreach (var (t, level) in DiggingLeft(building, target)) {
                // Tiles outside the footprint are still checked one by one, because a path may run
                // through ground that has to be dug.
                if (_pathUse[_map.IndexOf(t)] == 0) SetAltitude(t, level);
            }
        }
        Activate(building);
        // The worker is spawned at the building's own tile with the building as home, so the
        // building is staffed straight away and never joins the unstaffed list.
        if (Rules.Worker(type) is { } workerKind) building.Worker = Spawn(workerKind, player, tile, building.Id);
        return building.Id;
    }

    /// <summary>A construction site - provisioned now, built by people.</summary>
    int PlaceSite(int player, BuildingType type, HexCoord tile, int turn = 0) {
        var building = AddBuilding(player, type, tile, BuildingStage.Site, turn);
        var target = Levelling.Target(_map, type, building.Faction, tile, turn);
        // A site is levelled dig by dig; the ground outside the footprint that
        // must be dug is marked as graded for this building.
        List<(HexCoord Tile, int Altitude)>? digging = null;
        if (Levelling.NeedsLevelling(type)) {
            digging = DiggingLeft(building, target);
            if (digging is { Count: > 0 }) {
                building.LevelTarget = target;
                // While digging goes on the footprint is marked to be avoided rather than blocked,
                // so walkers keep clear and diggers can still reach it.
                _obstacles.Avoid(building.Footprint, true);
                // This counts sites that still have digging left to do.
                _levelling++;
                foreach (var (t, _) in digging) {
                    // Footprint tiles belong to the building already; only ground outside it is
                    // marked as graded.
                    if (_footprintAt[_map.IndexOf(t)] != 0) continue;
                    building.Graded.Add(_map.IndexOf(t));
                    // Ids are stored plus one so that zero can mean no building; building 0 is
                    // stored as 1.
                    _gradedFor[_map.IndexOf(t)] = building.Id + 1;
                }
            }
        }
        // total == 0 is for templates: materials not involved at all.
        if (building.Cost.Total == 0) Complete(building);
        else _sites.Add(building);
        return building.Id;
    }

    Building AddBuilding(int player, BuildingType type, HexCoord tile, BuildingStage stage, int turn = 0) {
        // The id is the building's index in the list, so buildings must never be removed from it
        // or later ids would point at the wrong entry.
        var building = new Building(_buildings.Count, player, type, tile, stage, _factions[player], turn);
        _buildings.Add(building);
        // The dock's berth is fixed when it is placed.
        if (type == BuildingType.Dock) building.Berth = DockRules.Berth(_map, tile, _factions[player], turn) ?? tile;
        if (!BuildingRules.IsExpansion(type)) {
            // An expansion shares its town tile's cell: the town tile keeps
            // `_buildingAt`, and the expansion owns only its own ring tile.
            _buildingAt[_map.IndexOf(tile)] = building.Id + 1;
            // Everything the footprint covers, not just the corner cell.
            foreach (var t in building.Footprint) {
                // Every footprint tile stores the id plus one, so zero keeps meaning an empty
                // tile.
                _footprintAt[_map.IndexOf(t)] = building.Id + 1;
                // A waterworks' ground is never cleared.
                if (type != BuildingType.Waterworks) ClearGround(t);
            }
            foreach (var t in Body(building)) _bodyAt[_map.IndexOf(t)] = true;
            // A site is not solidified here; that waits until Complete, so people can still walk
            // across it while it is built.
            if (stage == BuildingStage.Finished) Solidify(building);
        }
        _events.Add(new WorldEvent {
            Kind = WorldEventKind.BuildingPlaced,
            Entity = building.Id,
            Tile = tile,
            Player = player,
            BuildingType = type,
        });
        return building;
    }

    void Activate(Building building) {
        var recipe = ProductionRules.For(building.Type);
        // Buildings that dig to the surface start with ten tries.
        if (recipe is { Style: WorkStyle.Mine }) building.MineAttempts = ProductionRules.FreeAttempts;
        if (MilitaryRules.IsMilitary(building.Type)) _military.Add(building);
        if (building.IsStorage) _storages.Add(building);
        else if (Rules.InputCapacity(building.Type) > 0) _consumers.Add(building);
        if (building.Type == BuildingType.Dock) _docks.Add(building);
    }

    /// <summary>What a building occupies for good.</summary>
    static List<HexCoord> Body(Building building)
        => BuildingRules.SolidBody(building.Type, building.Faction, building.Tile,
            building.Turn);

    /// <summary>A finished building's body becomes impassable, and anyone
    /// standing where it now stands is asked to step out.</summary>
    void Solidify(Building building) {
        var body = Body(building).ToList();
        // With no body there is nothing to block and nobody to move.
        if (body.Count == 0) return;
        _obstacles.Block(body);
        var onBody = body.Select(_map.IndexOf).ToHashSet();
        for (int i = 0; i < _settlerCount; i++) {
            ref var s = ref _settlers[i];
            // Only idle settlers are moved, and panicking ones are left alone; walkers are assumed
            // to route around the new block by themselves.
            if (s.Dead || s.State != SettlerState.Idle || s.Task == SettlerTask.Aboard) continue;
            if (onBody.Contains(_map.IndexOf(s.Tile))) StepOut(i, ref s);
        }
    }

    /// <summary>Whether anything has been sent walking since an event index.</summary>
    bool WalkSentSince(int from, int id) {
        // Events from the given index to the end are scanned, so the caller keeps the event count
        // from before and passes it in.
        for (int i = from; i < _events.Count; i++)
            if (_events[i].Kind == WorldEventKind.Walk && _events[i].Entity == id) return true;
        return false;
    }

    /// <summary>Walk off a spot the walls have just taken, to the nearest way out.</summary>
    bool StepOut(int id, ref Settler s) {
        // A settler already on open ground is left alone, and false tells callers nothing
        // happened.
        if (!_obstacles.IsBlocked(s.Tile)) return false;
        var from = s.Tile;
        var ways = _obstacles.WaysOut(from);
        if (ways.Count == 0) return false;
        var best = ways[0];
        foreach (var t in ways)
            if ((HexCoord.Distance(from, t), t.Y, t.X).CompareTo((HexCoord.Distance(from, best), best.Y, best.X)) < 0) best = t;
        switch (s.Kind) {
            // The settler is taken off the idle and free lists before walking, so no one assigns
            // work to them mid-trip.
            case SettlerKind.Carrier: _idleCarriers[s.Player].RemoveIfPresent(id); break;
            case var k when MilitaryRules.IsSoldier(k):
                _freeSoldiers[FreeIndex(s.Player, k)].RemoveIfPresent(id);
                break;
        }
        // Whatever the settler was about to do is abandoned; if no walk can be
        // started, they sort themselves out where they are.
        if (TryStartWalk(id, ref s, best, SettlerTask.StepOut)) return true;
        // If the walk could not start, the settler is put back on the right list again.
        AfterStepOut(id, ref s);
        return false;
    }

    /// <summary>Sort a settler out once they have nowhere to go: a carrier
    /// rejoins the idle pool, a soldier takes up guard duty again, anything
    /// else simply waits where they are.</summary>
    void AfterStepOut(int id, ref Settler s) {
        if (s.Kind == SettlerKind.Carrier) {
            BecomeIdleCarrier(id, ref s);
        } else if (MilitaryRules.IsSoldier(s.Kind) && s.Field) {
            BecomeFieldSoldier(id, ref s);
        } else if (MilitaryRules.IsSoldier(s.Kind)) {
            BecomeFreeSoldier(id, ref s);
        } else {
            BecomeIdle(id, ref s, rest: false);
        }
    }

    void Complete(Building site) {
        // An expansion completes on its own path and never goes through the steps below.
        if (site.Expands >= 0) { FinishExpansion(site); return; }
        site.Stage = BuildingStage.Finished;
        // The site is taken off the site list before Solidify and Activate, so it is never a site
        // and active at once.
        _sites.Remove(site);
        MarkChanged(site);
        Solidify(site);
        Activate(site);
        if (Rules.Worker(site.Type) is not null) {
            site.NeedsWorker = true;
            _unstaffed.Add(site);
        }
        // Each resident comes as a fresh carrier at the building's tile.
        for (int i = 0; i < BuildingRules.Residents(site.Type); i++)
            SpawnCarrier(site.Player, site.Tile);
    }

    void StaffBuildings() {
        for (int i = 0; i < _unstaffed.Count; i++) {
            var building = _unstaffed[i];
            // A building that failed to staff is skipped until its retry tick, 14 ticks after the
            // failure.
            if (Tick < building.NextStaffTick) continue;
            if (TryStaff(building)) {
                if (building.WaitingForTool) { building.WaitingForTool = false; MarkChanged(building); }
                // Staffed only when every seat has a worker.
                if (WorkersOf(building) >= WorkersWanted(building)) {
                    building.NeedsWorker = false;
                    // The index is stepped back after removal so the next building, which slides
                    // into this slot, is not skipped.
                    _unstaffed.RemoveAt(i--);
                }
            }
            else building.NextStaffTick = Tick + 14;
        }
    }

    bool TryStaff(Building building) {
        var recipe = ProductionRules.For(building.Type);
        int region = _regions.RegionOf(building.Tile);
        Building? source = null;
        if (recipe?.Tool is { } tool) {
            // Tools are looked for only in the building's own region, so a supplier that cannot be
            // walked to never counts.
            int supply = Suppliers(building.Player, tool).FindNearest(building.Tile, int.MaxValue, _regions, region, null);
            bool waiting = supply < 0;
            if (building.WaitingForTool != waiting) { building.WaitingForTool = waiting; MarkChanged(building); }
            if (waiting) return false;
            source = _buildings[supply];
        }
        // The worker is the idle carrier nearest the tool, when there is one, since the tool is
        // the first place they walk to.
        int worker = _idleCarriers[building.Player].FindNearest(source?.Tile ?? building.Tile, int.MaxValue, _regions, region, null);
        if (worker < 0) return false;
        ref var s = ref _settlers[worker];
        // The carrier stops being idle before the role changes, so the pool never holds anyone who
        // is not a carrier.
        _idleCarriers[building.Player].Remove(worker);
        s.Kind = Rules.Worker(building.Type)!.Value;
        s.Hp = MilitaryRules.StartingHp(s.Kind, 0);
        s.Home = building.Id;
        // The first worker fills the main seat and later ones go on the extra list.
        if (building.Worker < 0) building.Worker = worker;
        else building.ExtraWorkerIds.Add(worker);
        _events.Add(new WorldEvent {
            Kind = WorldEventKind.SettlerAssigned, Entity = worker, Tile = s.Tile,
            SettlerKind = s.Kind, Home = s.Home,
        });
        if (source is not null) {
            // The tool is promised before the walk so no other worker can claim it; if the walk
            // fails, the promise is taken back.
            source.Promise(recipe!.Tool!.Value);
            UpdateSupplier(source);
            s.Source = source.Id;
            s.JobGood = recipe.Tool!.Value;
            if (TryStartWalk(worker, ref s, source.Tile, SettlerTask.ToTool)) return true;
            source.Unpromise(recipe.Tool.Value);
            UpdateSupplier(source);
        }
        // Staffing counts even when no walk starts, since the worker already has this home.
        if (!TryStartWalk(worker, ref s, building.Tile, SettlerTask.ToHome)) BecomeIdle(worker, ref s, rest: false);
        return true;
    }

    int Spawn(SettlerKind kind, int player, HexCoord tile, int home, int rank = 0) {
        // Capacity doubles when full; a zero-length array would stay at zero and the write below
        // would fail.
        if (_settlerCount == _settlers.Length) Array.Resize(ref _settlers, _settlers.Length * 2);
        int id = _settlerCount++;
        // Born into a role: a trained man starts at his rank's strength.
        _settlers[id] = new Settler {
            Kind = kind, Player = player, Tile = tile, Home = home, Rank = rank,
            Hp = MilitaryRules.StartingHp(kind, rank), Assault = -1, Foe = -1, Escorting = -1, Source = -1, Destination = -1,
            DockId = -1, ExportTo = -1,
            // Carriers wait to be asked; everyone else stirs on the next tick.
            WakeTick = kind == SettlerKind.Carrier ? int.MaxValue : Tick + 1,
            Path = new List<HexDirection>(32),
            StepCosts = new List<byte>(32),
        };
        _events.Add(new WorldEvent {
            Kind = WorldEventKind.SettlerSpawned, Entity = id, Tile = tile, Player = player,
            SettlerKind = kind, Home = home, Rank = rank,
        });
        return id;
    }

    void LookForWork(int id, ref Settler s) {
        LookForWorkOfItsOwn(id, ref s);
        // Still nothing to do: claim a spot to stand about on, or make way.
        if (s.State == SettlerState.Idle) Settle(id, ref s);
    }

    static bool StandsAbout(in Settler s) => !s.Dead && s.Home < 0 && s.Destination < 0
        && s.State == SettlerState.Idle && s.Task == SettlerTask.None
        && (s.Kind is SettlerKind.Carrier or SettlerKind.Builder or SettlerKind.Geologist
            or SettlerKind.Digger or SettlerKind.Lookout or SettlerKind.Pioneer
            || MilitaryRules.IsSoldier(s.Kind) && !s.Field && s.Assault < 0 && s.Hp > 0);

    int Stands(int index) {
        int i = _standing[index] - 1;
        if (i < 0) return -1;
        ref var s = ref _settlers[i];
        var tile = _map.CoordOf(index);
        // A claim holds only while its holder stands idle on it, or is walking
        // there to make way; otherwise it is dropped.
        var standing = StandsAbout(in s) ? s.Tile == tile
            : !s.Dead && s.State == SettlerState.Walking
                && s.Task == SettlerTask.MakeWay && s.Aside == tile;
        if (standing) return i;
        // A stale claim is cleared on the spot, so reading a claim also tidies it.
        _standing[index] = 0;
        return -1;
    }

    /// <summary>Claim the tile as somewhere to stand idle, getting out of the
    /// way first if someone is already standing on it.</summary>
    bool Settle(int id, ref Settler s) {
        if (!StandsAbout(in s)) return false;
        int tile = _map.IndexOf(s.Tile);
        int held = Stands(tile);
        // A building's tile is never claimed for standing.
        if ((held < 0 || held == id) && _buildingAt[tile] == 0) {
            _standing[tile] = id + 1;
            // False means the settler stayed put and did not start walking.
            return false;
        }
        return MakeWay(id, ref s, s.Tile);
    }

    /// <summary>Walk a settler to the nearest free tile within reach.</summary>
    bool MakeWay(int id, ref Settler s, HexCoord avoid) {
        int confined = ConfinedTo(in s);
        // Rings from one to five tiles out are tried, nearest first; past five the settler stays
        // where they are.
        for (int dist = 1; dist <= 5; dist++) {
            foreach (var tile in Ring(s.Tile, dist)) {
                if (tile == avoid || !_map.Contains(tile)
                    || !TerrainRules.IsPassable(_map[tile]) || _obstacles.IsBlocked(tile))
                    continue;
                int i = _map.IndexOf(tile);
                if (_footprintAt[i] != 0 || _buildingAt[i] != 0 || Stands(i) >= 0
                    || !_regions.Connected(s.Tile, tile)
                    || confined >= 0 && _territory!.OwnerOf(tile) != confined)
                    continue;
                // Off the lists while the trip is under way.
                bool carrier = s.Kind == SettlerKind.Carrier && _idleCarriers[s.Player].Contains(id);
                bool soldier = MilitaryRules.IsSoldier(s.Kind) && _freeSoldiers[FreeIndex(s.Player, s.Kind)].Contains(id);
                if (carrier) _idleCarriers[s.Player].RemoveIfPresent(id);
                if (soldier) _freeSoldiers[FreeIndex(s.Player, s.Kind)].RemoveIfPresent(id);
                // The walk counts only if it leaves the settler moving; a walk that ends at once
                // does not claim the aside tile.
                if (TryStartWalk(id, ref s, tile, SettlerTask.MakeWay)
                    && s.State == SettlerState.Walking) {
                    s.Aside = tile;
                    _standing[i] = id + 1;
                    return true;
                }
                // Nowhere to step aside to - kept as they were.
                if (carrier) _idleCarriers[s.Player].Add(id, s.Tile);
                if (soldier) _freeSoldiers[FreeIndex(s.Player, s.Kind)].Move(id, s.Tile);
                // Only the first tile that passes the checks is tried; if the walk fails there, no
                // further tile is looked at.
                return false;
            }
        }
        return false;
    }

    /// <summary>A settler stepping onto a tile someone is standing idle on gets
    /// them asked away.</summary>
    void PushAside(int pusher, in Settler by) {
        int here = _map.IndexOf(by.Tile);
        int held = Stands(here);
        // Nobody is pushed by themselves, and anyone no longer standing about keeps their place.
        if (held < 0 || held == pusher || !StandsAbout(in _settlers[held])) return;
        // Keep clear of the tile the pusher is about to step into.
        var step = by.PathStep < by.Path.Count ? by.Tile.Neighbor(by.Path[by.PathStep]) : by.Tile;
        // Both the pusher's current tile and their next tile are avoided.
        MakeWay(held, ref _settlers[held], step);
    }

    static bool WalksRound(SettlerKind kind)
        => !Wildlife.IsWild(kind) && !Boats.IsBoat(kind)
            && kind != SettlerKind.Trader && !MilitaryRules.IsGuard(kind);

    /// <summary>The tile a settler's feet are on, or the one they are walking
    /// into.</summary>
    static HexCoord Heading(in Settler s)
        => s.State == SettlerState.Walking && s.PathStep < s.Path.Count
            ? s.Tile.Neighbor(s.Path[s.PathStep]) : s.Tile;

    /// <summary>Who a settler would have to wait on to step onto a tile:
    /// anyone stood on it, or the walker heading into it.</summary>
    int InTheWay(int index, int me) {
        int held = Stands(index);
        if (held >= 0 && held != me) return held;
        held = _walkerAt[index] - 1;
        if (held < 0 || held == me) return -1;
        ref var s = ref _settlers[held];
        // A walker only blocks the tile while it is still heading into it.
        if (!s.Dead && Heading(in s) == _map.CoordOf(index)) return held;
        // The walk it last left was abandoned or killed.
        _walkerAt[index] = 0;
        return -1;
    }

    bool CanStepRound(HexCoord from, HexCoord to, int confined) {
        if (!_map.Contains(to)) return false;
        int here = _map.IndexOf(from), there = _map.IndexOf(to);
        // A step time of -1 means the step cannot be made at all.
        return WalkTiming.StepTicks(_map, here, there) != -1
            && !_obstacles.IsBlocked(there) && !_obstacles.IsAvoided(there)
            && (confined < 0 || _territory!.OwnerAt(there) == confined);
    }

    /// <summary>May a settler's foot be set down on a tile: nothing built in
    /// it, and nobody in the way.</summary>
    bool FreeToStepOn(HexCoord tile, int me) {
        int tileIndex = _map.IndexOf(tile);
        return _buildingAt[tileIndex] == 0 && InTheWay(tileIndex, me) < 0;
    }

    static HexDirection? DirectionBetween(HexCoord from, HexCoord to) {
        foreach (var direction in HexDirections.All)
            if (from.Neighbor(direction) == to) return direction;
        return null;
    }

    /// <summary>Step round whoever is in the way of the next step: the step into
    /// their tile and the one out of it become a step through a free tile beside
    /// both, or one straight step where the two ends touch. With recompute the
    /// walk is under way, so the path it holds is let go, for the caller to begin
    /// it again from here.</summary>
    bool StepRound(int id, ref Settler s, bool recompute) {
        // The last step has nothing beyond it to go round to.
        if (!WalksRound(s.Kind) || s.PathStep + 1 >= s.Path.Count) return false;
        var blocked = s.Tile.Neighbor(s.Path[s.PathStep]);
        if (InTheWay(_map.IndexOf(blocked), id) < 0) return false;
        var beyond = blocked.Neighbor(s.Path[s.PathStep + 1]);
        int confined = ConfinedTo(in s);
        HexCoord? side = null;
        if (HexCoord.Distance(s.Tile, beyond) == 1) {
            if (CanStepRound(s.Tile, beyond, confined) && FreeToStepOn(beyond, id)) side = beyond;
        } else {
            // Directions are tried in their fixed order, so every peer goes round the same side.
            foreach (var direction in HexDirections.All) {
                var t = s.Tile.Neighbor(direction);
                if (t == blocked || HexCoord.Distance(t, beyond) != 1 || !CanStepRound(s.Tile, t, confined)
                    || !CanStepRound(t, beyond, confined) || !FreeToStepOn(t, id)) continue;
                side = t;
                break;
            }
        }
        if (side is not { } aside) return false;
        if (recompute) HoldPath(s.WalkFrom, s.Path, -1);
        s.Path[s.PathStep] = DirectionBetween(s.Tile, aside)!.Value;
        if (aside == beyond) s.Path.RemoveAt(s.PathStep + 1);
        else s.Path[s.PathStep + 1] = DirectionBetween(aside, beyond)!.Value;
        return true;
    }

    void LookForWorkOfItsOwn(int id, ref Settler s) {
        // A wall may have grown around a waiting settler: get it off the spot first.
        if (s.Task != SettlerTask.Aboard && StepOut(id, ref s)) return;
        if (Wildlife.IsWild(s.Kind)) {
            LiveWild(id, ref s, wander: false);
        } else if (s.Kind == SettlerKind.Carrier) {
            // Idle carriers wait to be asked in specific places (dumping, storage, ferrying).
            s.WakeTick = int.MaxValue;
        } else if (s.Kind == SettlerKind.Builder) {
            LookForSite(id, ref s);
        } else if (s.Kind == SettlerKind.Geologist) {
            ContinueSurvey(id, ref s);
        } else if (s.Kind == SettlerKind.Pioneer) {
            ContinuePioneering(id, ref s);
        } else if (s.Kind == SettlerKind.Digger) {
            LookForDigging(id, ref s);
        } else if (Boats.IsBoat(s.Kind) || s.Task == SettlerTask.Aboard) {
            // Boats and lading settlers are woken by their dock.
            s.WakeTick = int.MaxValue;
        } else if (s.Kind == SettlerKind.Priest) {
            s.WakeTick = int.MaxValue;
        } else if (s.Kind == SettlerKind.Scout) {
            ScoutGoHome(id, ref s);
        } else if (s.Kind == SettlerKind.Phantom) {
            Kill(id, ref s);
        } else if (MilitaryRules.IsGuard(s.Kind)) {
            GuardLookAbout(id, ref s);
        } else if (s.Kind == SettlerKind.Trader && s.Halted) {
            CheckHalt(id, ref s);
        } else if (MilitaryRules.IsSoldier(s.Kind)) {
            // Mustered soldiers wait; freed ones fight by themselves.
            if (s.Home >= 0 || s.Hp <= 0) s.WakeTick = int.MaxValue;
            else LookForFight(id, ref s);
        } else if (s.Home < 0) {
            s.WakeTick = int.MaxValue;
        } else {
            var building = _buildings[s.Home];
            // A worker whose building is being demolished is let go before any other work.
            if (building.Demolishing) { ReleaseWorker(id, ref s, building); return; }
            if (building.Type == BuildingType.TradePost) { Trade(id, ref s, building); return; }
            if (building.Type == BuildingType.Watchtower) {
                if (s.Tile == building.Tile && !building.Watching) { building.Watching = true; MarkChanged(building); }
                if (!building.Stopped && s.Tile == building.Tile) KeepWatch(building);
                // A lookout checks again every 14 ticks.
                s.WakeTick = Tick + 14;
                return;
            }

            if (!building.Stopped && ProductionRules.For(building.Type) is { } recipe) {
                var problem = TryStartCycle(id, ref s, building, recipe);
                if (problem != building.Problem) {
                    building.Problem = problem; MarkChanged(building);
                }
                // Any problem, even one seen before, makes the worker try again 14 ticks later.
                if (problem == WorkProblem.None) return;
            }
            s.WakeTick = Tick + 14;
        }
    }

    void FinishWork(int id, ref Settler s) {
        switch (s.Task) {
            case SettlerTask.Gather: {
                var recipe = ProductionRules.For(_buildings[s.Home].Type)!;
                Harvest(recipe.Resource, s.Target);
                PickUp(id, ref s, recipe.Output!.Value);
                if (!TryStartWalk(id, ref s, _buildings[s.Home].Tile, SettlerTask.CarryHome))
                    BecomeIdle(id, ref s, rest: false);
                break;
            }
            case SettlerTask.Survey: {
                int tile = _map.IndexOf(s.Tile);
                var marker = ((Resource)_deposit[tile], (int)_depositAmount[tile]);
                _markers[s.Player][tile] = marker;
                _events.Add(new WorldEvent {
                    Kind = WorldEventKind.MarkerPlaced, Entity = -1, Tile = s.Tile,
                    Player = s.Player, Deposit = marker.Item1, Amount = marker.Item2,
                });
                if (s.HasPendingWalk) {
                    s.HasPendingWalk = false;
                    // If the pending walk cannot start, the settler is treated as having arrived
                    // with the task they had pending.
                    if (!TryStartWalk(id, ref s, s.PendingGoal, s.PendingTask))
                    { s.Task = s.PendingTask; Arrive(id, ref s); }
                }
                else ContinueSurvey(id, ref s);
                break;
            }
            case SettlerTask.Plant: {
                var recipe = ProductionRules.For(_buildings[s.Home].Type)!;
                PlantAt(recipe.Resource, s.Target);
                if (!TryStartWalk(id, ref s, _buildings[s.Home].Tile, SettlerTask.ToHome))
                    BecomeIdle(id, ref s, rest: false);
                break;
            }
            case SettlerTask.Rest:
                BecomeIdle(id, ref s, rest: false);
                break;
            case SettlerTask.Graze:
                LiveWild(id, ref s, wander: true);
                break;
            case SettlerTask.Aim:
                Shoot(id, ref s);
                break;
            case SettlerTask.ScoutLook:
                ScoutGoHome(id, ref s);
                break;
            case SettlerTask.Outpost:
                if (Found(in s)) Kill(id, ref s);
                else if (s.HasPendingWalk) {
                    s.HasPendingWalk = false;
                    if (!TryStartWalk(id, ref s, s.PendingGoal, s.PendingTask)) {
                        // A failed return walk ends the scouting; any other failure marches in
                        // place for 28 ticks.
                        if (s.PendingTask == SettlerTask.ScoutHome) ScoutDone(id, ref s);
                        else StartWork(id, ref s, Rules.OutpostWatchTicks, SettlerTask.Outpost);
                    }
                } else StartWork(id, ref s, Rules.OutpostWatchTicks, SettlerTask.Outpost);
                break;
            case SettlerTask.TradeWait:
                WaitAtDoor(id, ref s);
                break;
            case SettlerTask.Dig:
                FinishDig(id, ref s);
                break;
            case SettlerTask.Stake:
                FinishStake(id, ref s);
                break;
            case SettlerTask.Fight:
                s.State = SettlerState.Idle;
                Strike(id, ref s);
                if (!s.Dead) LookForFight(id, ref s);
                break;
            case SettlerTask.Build:
                var site = _buildings[s.Destination];
                site.BuildProgress++;
                MarkChanged(site);
                // The site is complete only when progress exactly reaches the total cost and it is
                // not being demolished.
                if (site.BuildProgress == site.Cost.Total && !site.Demolishing) {
                    site.Stopped = false;
                    LeaveSite(id, ref s);
                    Complete(site);
                }
                else BuildOrLeave(id, ref s);
                break;
            case SettlerTask.Produce: {
                var b = _buildings[s.Home];
                var recipe = ProductionRules.For(b.Type)!;
                // A dig that yields nothing ends the cycle empty-handed.
                if (recipe.Style == WorkStyle.Mine && !Dig(b.Tile, recipe)) {
                    BecomeIdle(id, ref s, rest: false);
                    break;
                }
                // Mana workshops generate mana instead of producing goods.
                if (recipe.Mana > 0) {
                    AddMana(b.Player, recipe.Mana);
                    BecomeIdle(id, ref s, rest: false);
                    break;
                }
                // A recipe with no fixed output makes whatever the building is set to make.
                Good made = recipe.Output ?? b.Making;
                for (int i = 0; i < recipe.OutputCount; i++) { b.AddOutput(made); AddProduced(b, made); }
                if (recipe.Byproduct is { } byproduct) { b.AddOutput(byproduct); AddProduced(b, byproduct); }
                MarkChanged(b); UpdateSupplier(b);
                BecomeIdle(id, ref s, rest: false);
                break;
            }
            case SettlerTask.Cast:
                BecomeIdle(id, ref s, rest: false);
                break;
            default:
                throw new InvalidOperationException($"Settler {id} finished unexpected work {s.Task}.");
        }
    }
}
