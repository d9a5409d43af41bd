/*
 * Runs the production side of the world: finding, harvesting and replanting resource tiles, mining
 * deposits, listing buildings as suppliers, sending carriers to buildings that want goods,
 * workshop order queues, geologist surveys, and taking buildings down. Harvest and PlantAt clear a
 * tile's _reserved flag, and the search methods skip any tile whose flag is set. UpdateSupplier
 * keeps the per-player, per-good supplier and surplus indices in step with stock, and Request then
 * draws on those indices. A demolition runs in stages: StartDemolition queues the building,
 * FinishDemolitions waits until it is idle, and RemoveBuilding frees its tiles and claim. Freeing
 * the claim runs ApplyTerritoryChanges, which can start further demolitions.
 */
using Settlings.Shared.Grid;
using Settlings.Shared.Game;

namespace Settlings.Sim;

public sealed partial class World
{
    /// <summary>
    /// Returns the first neighbour of the water tile, in HexDirections.All order, that lies on the
    /// map in the given region. Region 0 never matches, so it yields null. TryFindResource uses it
    /// to judge whether fish are reachable from the home's land.
    /// </summary>
    private HexCoord? Shore(HexCoord water, int region)
    {
        foreach (HexDirection direction in HexDirections.All)
        {
            HexCoord coord = water.Neighbor(direction);
            if (_map.Contains(coord) && _regions.RegionOf(coord) == region && region != 0)
                return coord;
        }
        return null;
    }

    private bool HasSource(Resource resource, HexCoord center, int radius)
    {
        // Walks the square of offsets that bounds the radius and keeps only tiles within hex
        // distance, stopping at the first source found.
        for (int dy = -radius; dy <= radius; dy++)
        for (int dx = -radius; dx <= radius; dx++)
        {
            HexCoord coord = center + new HexCoord(dx, dy);
            // Deposit resources match when the tile's deposit byte equals the resource's enum
            // value. Any other resource throws, so callers must pass only the listed kinds.
            bool source = _map.Contains(coord) && HexCoord.Distance(center, coord) <= radius && (resource switch
            {
                Resource.Water => TerrainRules.Info(_map[coord]).WaterSource,
                Resource.Meadow => TerrainRules.Info(_map[coord]).Bees,
                Resource.Coal or Resource.Iron or Resource.Gold or Resource.Stone
                    => _deposit[_map.IndexOf(coord)] == (byte)resource,
                _ => throw new InvalidOperationException($"No source check for {resource}."),
            });
            if (source) return true;
        }
        return false;
    }

    /// <summary>
    /// A tick of 0 means no tree or crop stands there, so a ready tick of 0 never counts as ripe.
    /// Fish must be on a water tile with stock above zero.
    /// </summary>
    private bool IsReady(Resource resource, int index) => resource switch
    {
        Resource.Tree => _treeMatureTick[index] != 0 && Tick >= _treeMatureTick[index],
        Resource.Rock => _stone[index] != 0,
        Resource.Grain => _cropRipeTick[index] != 0 && Tick >= _cropRipeTick[index],
        Resource.Fish => _map.TerrainAt(index) == Terrain.Water && FishAt(index) > 0,
        _ => throw new InvalidOperationException($"Can't gather {resource}."),
    };

    /// <summary>
    /// Every branch clears the reservation first, so a failed or finished job leaves the tile open
    /// to the next search.
    /// </summary>
    private void Harvest(Resource resource, HexCoord tile)
    {
        int index = _map.IndexOf(tile);
        _reserved[index] = false;
        switch (resource)
        {
            case Resource.Tree:
                _treeMatureTick[index] = 0;
                _events.Add(new WorldEvent { Kind = WorldEventKind.TreeRemoved, Entity = -1, Tile = tile });
                break;
            case Resource.Rock:
                // Each harvest takes one unit of stone. Emptying the rock frees every tile of its
                // footprint.
                _stone[index]--;
                EmitRockChanged(tile, _stone[index]);
                if (_stone[index] == 0)
                {
                    // The footprint is computed from _rockSize before the size is reset on the
                    // next lines. Swapping that order would free only a zero-size footprint.
                    foreach (HexCoord t in RockRules.Footprint(_rockSize[index], tile)) _rockAt[_map.IndexOf(t)] = 0;
                    _rockInitial[index] = 0;
                    _rockSize[index] = 0;
                }
                break;
            case Resource.Grain:
                _cropRipeTick[index] = 0;
                _events.Add(new WorldEvent { Kind = WorldEventKind.CropRemoved, Entity = -1, Tile = tile });
                break;
            case Resource.Fish:
                // Records how many fish have been taken, counting this one, measured against the
                // map's own count for the tile. For example, a map count of 5 with 3 left stores
                // 3. The tick stamp goes with it.
                _fishTaken[index] = (byte)(_map.FishAt(index) - FishAt(index) + 1);
                _fishTakenTick[index] = Tick;
                break;
            default:
                throw new InvalidOperationException($"Can't gather {resource}.");
        }
    }

    private void PlantAt(Resource resource, HexCoord tile)
    {
        int index = _map.IndexOf(tile);
        _reserved[index] = false;
        switch (resource)
        {
            case Resource.Tree:
                // Maturity is the terrain's grow time plus a random jitter in [0, TreeGrowTicks
                // jitter).
                _treeMatureTick[index] = Tick + TerrainRules.TreeGrowTicks(_map.TerrainAt(index), Rules.TreeGrowTicks) + _random.Next(Rules.TreeGrowJitterTicks);
                EmitTreePlanted(tile, _treeMatureTick[index]);
                break;
            case Resource.Grain:
                // The grow time scales inversely with the terrain's crop percent: 100 gives 2100
                // ticks and 50 gives 4200. Sites picked by TryFindPlantSite pass CanGrow, which
                // rejects terrain with percent 0.
                _cropRipeTick[index] = Tick + 210000 / TerrainRules.Info(_map.TerrainAt(index)).CropGrowthPercent;
                _events.Add(new WorldEvent { Kind = WorldEventKind.CropPlanted, Entity = -1, Tile = tile, MatureTick = _cropRipeTick[index] });
                break;
            default:
                throw new InvalidOperationException($"Can't plant {resource}.");
        }
    }

    private bool TryFindPlantSite(Resource resource, Building home, out HexCoord site)
    {
        HexCoord workArea = home.WorkAreaCenter;
        int radius = WorkAreas.Radius(home.Type);
        HexCoord? foreign = null;
        for (int i = 0; i < 12; i++)
        {
            // Offsets are drawn in a square. The next checks discard corners beyond the hex radius
            // and tiles closer than 2 to the home itself.
            site = workArea + new HexCoord(_random.Next(-radius, radius + 1), _random.Next(-radius, radius + 1));
            if (!_map.Contains(site) || !CanGrow(resource, _map[site])) continue;
            if (HexCoord.Distance(workArea, site) > radius || HexCoord.Distance(home.Tile, site) < 2) continue;
            int s = _map.IndexOf(site);
            // Without a territory map every tile counts as the home player's own.
            int owner = _territory?.OwnerAt(s) ?? home.Player;
            if (owner >= 0 && owner != home.Player) continue;
            // A site must be bare of trees, building footprints, rocks and crops, and be
            // unreserved and connected to the home. Trees also need unworn ground.
            if (_treeMatureTick[s] == 0 && _footprintAt[s] == 0 && _rockAt[s] == 0 && _cropRipeTick[s] == 0
                && (resource != Resource.Tree || _map.WearAt(s) == 0)
                && !_reserved[s] && _regions.Connected(home.Tile, site))
            {
                if (owner == home.Player) return true;
                foreign ??= site;
            }
        }
        // Several candidate sites are drawn at random, up to 12 tries. A tile on the
        // home player's own land wins at once. A tile that is free but not owned by another player
        // (owner below zero) is kept only as a fallback, and only the first one found is kept.
        site = foreign.GetValueOrDefault();
        return foreign != null;
    }

    /// <summary>
    /// The ready tile of a resource nearest the home's work area centre that nobody has claimed, that
    /// is not another player's ground, and that the worker can reach: fish from a shore of the home's
    /// own land.
    /// </summary>
    private bool TryFindResource(Resource resource, Building home, out HexCoord target)
    {
        HexCoord workArea = home.WorkAreaCenter;
        int radius = WorkAreas.Radius(home.Type);
        // Fish tiles are judged by whether they touch the home's region, not by their own
        // connectivity.
        int region = _regions.RegionOf(home.Tile);
        // Ring by ring outward, so the nearest ready tile wins, and within a ring the scan order
        // settles ties the same way on every peer.
        for (int ring = 0; ring <= radius; ring++)
            foreach (HexCoord tile in Ring(workArea, ring))
            {
                if (!_map.Contains(tile)) continue;
                int index = _map.IndexOf(tile);
                int owner = _territory?.OwnerAt(index) ?? home.Player;
                // The && operator binds tighter than ||, so a tile is skipped when it is reserved,
                // when it belongs to another player, or when it is not ready.
                if (_reserved[index] || owner >= 0 && owner != home.Player || !IsReady(resource, index)) continue;
                if (resource == Resource.Fish ? Shore(tile, region) is null : !_regions.Connected(home.Tile, tile)) continue;
                target = tile;
                return true;
            }
        // A default target with false means no ready tile exists within the work radius.
        target = default;
        return false;
    }

    /// <summary>
    /// Used both to filter plant sites and, through the grain rule, to keep the divisor in PlantAt
    /// positive.
    /// </summary>
    private static bool CanGrow(Resource resource, Terrain terrain) => resource switch
    {
        Resource.Tree => TerrainRules.CanGrowTrees(terrain),
        Resource.Grain => TerrainRules.Info(terrain).CropGrowthPercent > 0,
        _ => throw new InvalidOperationException($"Can't plant {resource}."),
    };

    /// <summary>
    /// The indices are flat arrays with one entry per player and good: slot = player * GoodCount +
    /// good. With a GoodCount of 30, player 2 and good 5 use slot 65.
    /// </summary>
    private SpatialIndex Suppliers(int player, Good good) => _suppliers[player * Rules.GoodCount + (byte)good];
    private SpatialIndex Surplus(int player, Good good) => _surplus[player * Rules.GoodCount + (byte)good];

    private void UpdateSupplier(Building building)
    {
        // A building being demolished or already removed is delisted everywhere, whatever it
        // holds.
        bool supplies = !building.Demolishing && !building.Removed;
        if (building.IsStorage)
        {
            bool pile = building.Type == BuildingType.Pile;
            for (int g = 0; g < Goods.All.Count; g++)
            {
                Good good = Goods.All[g];
                bool available = supplies && building.Available(good) > 0;
                SetListed(Suppliers(building.Player, good), building, available);
                // Piles are listed as surplus whenever they hold the good. Other storages are only
                // touched here when already listed, which removes them, because pile && available
                // is false for them.
                if (pile || Surplus(building.Player, good).Contains(building.Id))
                    SetListed(Surplus(building.Player, good), building, pile && available);
            }
        }
        else
        {
            IReadOnlyList<Good> goods = Rules.Outputs(building.Type);
            for (int i = 0; i < goods.Count; i++)
            {
                Good good = goods[i];
                SetListed(Suppliers(building.Player, good), building, supplies && building.Available(good) > 0);
                // A trade post offers its output as surplus from one unit; other buildings keep
                // SurplusThreshold before offering.
                int keep = building.Type == BuildingType.TradePost ? 1 : Rules.SurplusThreshold;
                SetListed(Surplus(building.Player, good), building, supplies && building.Available(good) >= keep);
            }
        }
    }

    private static void SetListed(SpatialIndex index, Building building, bool listed)
    {
        // Changes the index only when the desired state differs, so Add is never called for an id
        // already listed.
        if (listed == index.Contains(building.Id)) return;
        if (listed) index.Add(building.Id, building.Tile);
        else index.Remove(building.Id);
    }

    private void DispatchCarriers()
    {
        // Sites are served in the order of PriorityFirst, so sites matching its first value get
        // first pick of suppliers. Request returns without pushing NextRequestTick after each
        // successful dispatch, so one site may dispatch many loads in one tick, up to
        // Materials.Count * 8.
        foreach (bool high in PriorityFirst)
            foreach (Building site in _sites)
                if (site.Priority == high)
                    for (int step = 0; step < BuildingRules.Materials.Count * 8 && Tick >= site.NextRequestTick; step++)
                        Request(site, BuildingRules.Materials, _suppliers);
        foreach (Building consumer in _consumers)
        {
            // A trade post is prepared before it requests, and only when it is due.
            if (consumer.Type == BuildingType.TradePost && Tick >= consumer.NextRequestTick) PreparePost(consumer);
            Request(consumer, Rules.Inputs(consumer.Type), _suppliers);
        }
        // Storages pull only from surplus listings, so goods a producer keeps below its threshold
        // are not hauled into storage.
        foreach (Building storage in _storages) Request(storage, Rules.Inputs(storage.Type), _surplus);
    }

    private void Request(Building consumer, IReadOnlyList<Good> goods, SpatialIndex[] from)
    {
        // Goods are tried in list order. The first successful dispatch ends the call with
        // NextRequestTick unchanged, so the building can ask again this tick.
        if (Tick < consumer.NextRequestTick) return;
        for (int i = 0; i < goods.Count; i++)
        {
            Good good = goods[i];
            if (!Wants(consumer, good)) continue;
            if (TryDispatch(consumer, good, from[consumer.Player * Rules.GoodCount + (byte)good])) return;
            // Imports are tried only for supplier-sourced requests by non-storage buildings, and
            // only when docks exist. The loop then goes on to the next good.
            if (_docks.Count > 0 && from == _suppliers && !consumer.IsStorage) TryImport(consumer, good);
        }
        // Reached only when no good was dispatched, so the building waits RequestRetryTicks before
        // asking again.
        consumer.NextRequestTick = Tick + Rules.RequestRetryTicks;
    }

    /// <summary>
    /// Barracks want gold only above rank 1. Among special goods they want only their faction's,
    /// below BarracksSpecialStock counting incoming loads. A finished barracks wants hide only when
    /// armour is enabled and it has fewer than 2.
    /// </summary>
    private bool Wants(Building building, Good good) => !building.Demolishing && !building.Stopped
        && !(building.Type == BuildingType.Barracks && good == Good.Gold && building.RecruitRank <= 1)
        && !(building.Type == BuildingType.Barracks && MilitaryRules.IsSpecialGood(good)
            && (good != MilitaryRules.SpecialGood(_factions[building.Player]) || building.Input(good) + building.Incoming(good) >= Rules.BarracksSpecialStock))
        && !(building.Type == BuildingType.Barracks && !building.IsSite && good == Good.Hide
            && (!MilitaryRules.ArmourEnabled || building.Input(good) + building.Incoming(good) >= 2)) && (building.IsSite
        ? building.SiteWants(good) > 0
        : building.IsStorage
            ? building.InputFree > 0
            : building.Type switch
            {
                BuildingType.TradePost => PostWants(building, good),
                BuildingType.Dock => DockWants(building, good),
                var type => (Rules.Worker(type) is null || building.Worker >= 0 && !building.WaitingForTool)
                    && !(OrderSlot(building.Player, building.Type) is int slot
                        && _orders[slot].Count == 0 && !_ordersAuto[slot])
                    && !(ProductionRules.For(type)?.ChoiceUsing(good) is Good made
                        && (!FactionRules.CanMake(made, _factions[building.Player]) || building.Input(good) + building.Incoming(good) >= Rules.ChoiceInputStock))
                    && building.Input(good) + building.Incoming(good) < ProductionRules.InputCapacityPerGood
                    && building.InputFree > 0,
            });

    /// <summary>What a player's workshop is told to make, in order.</summary>
    public IReadOnlyList<Good> Orders(int player, BuildingType workshop) => _orders[OrderSlot(player, workshop)!.Value];

    /// <summary>
    /// Passing a workshop type that is not in OrderedWorkshops makes .Value throw.
    /// </summary>
    public bool OrdersAuto(int player, BuildingType workshop) => _ordersAuto[OrderSlot(player, workshop)!.Value];

    /// <summary>
    /// The slot is player * number of ordered workshops + the workshop's position. With 3
    /// workshops, player 1 and position 2 give slot 5.
    /// </summary>
    private int? OrderSlot(int player, BuildingType workshop)
    {
        for (int i = 0; i < ProductionRules.OrderedWorkshops.Count; i++)
            if (ProductionRules.OrderedWorkshops[i] == workshop) return player * ProductionRules.OrderedWorkshops.Count + i;
        return null;
    }

    private Good? NextOrder(Building home, bool take)
    {
        int player = home.Player;
        BuildingType type = home.Type;
        int slot = OrderSlot(player, type)!.Value;
        List<Good> orders = _orders[slot];
        // Queued orders come first. With take set, the head is removed and an OrdersChanged event
        // is raised.
        if (orders.Count > 0)
        {
            Good good = orders[0];
            if (take)
            {
                orders.RemoveAt(0);
                OrdersChanged(player, type);
            }
            return good;
        }
        // With an empty queue and auto on, a weaponsmith picks a weapon and other workshops pick a
        // tool. Otherwise the result is null and the workshop has nothing to make.
        return _ordersAuto[slot] ? type == BuildingType.Weaponsmith ? ChooseWeapon(home) : ChooseTool(player) : null;
    }

    private void OrdersChanged(int player, BuildingType workshop)
    {
        int slot = OrderSlot(player, workshop)!.Value;
        // Raises at most one OrdersChanged event per slot per tick, however many changes happen.
        if (_ordersChangedTick[slot] == Tick) return;
        _ordersChangedTick[slot] = Tick;
        _events.Add(new WorldEvent { Kind = WorldEventKind.OrdersChanged, Entity = -1, Player = player, BuildingType = workshop });
    }

    private Good ChooseWeapon(Building smith)
    {
        int player = smith.Player;
        // A building of the player waiting for a sword as its tool takes precedence over the
        // balancing below.
        foreach (Building building in _unstaffed)
            if (building.Player == player && building.WaitingForTool
                && ProductionRules.For(building.Type)?.Tool == Good.Sword) return Good.Sword;
        // Stock held in buildings, goods being carried, and soldiers of each kind all count toward
        // their weapon. A Trapper adds to both swords and pikes.
        int bows = 0, swords = 0, pikes = 0, lances = 0;
        foreach (Building building in _buildings)
            if (building.Player == player && !building.Removed)
            {
                bows += building.Input(Good.Bow) + building.Output(Good.Bow);
                swords += building.Input(Good.Sword) + building.Output(Good.Sword);
                pikes += building.Input(Good.Snare) + building.Output(Good.Snare);
                lances += building.Input(Good.FirePot) + building.Output(Good.FirePot);
            }
        int awaiting = 0;
        for (int id = 0; id < _settlerCount; id++)
        {
            ref Settler settler = ref _settlers[id];
            if (settler.Player != player || settler.Dead) continue;
            if (settler.Carrying is Good good)
                if (good == Good.Bow) bows++;
                else if (good == Good.Sword) swords++;
                else if (good == Good.Snare) pikes++;
                else if (good == Good.FirePot) lances++;
            switch (settler.Kind)
            {
                case SettlerKind.Bowman: bows++; break;
                case SettlerKind.Swordsman or SettlerKind.CaravanSwordsman: swords++; awaiting++; break;
                case SettlerKind.Trapper: swords++; pikes++; break;
                case SettlerKind.NaphthaThrower: lances++; break;
            }
        }
        // Example: with bows 4, swords 4, 2 of them awaiting and no pikes, 2 * 0 < 4 - 2 holds, so
        // Snare is chosen if the faction can make it.
        if (FactionRules.CanMake(Good.Snare, _factions[player]) && 2 * pikes < swords - awaiting) return Good.Snare;
        // FirePot is chosen only when the smith already holds every input its recipe needs.
        if (FactionRules.CanMake(Good.FirePot, _factions[player]) && 3 * lances < bows + swords
            && ProductionRules.For(smith.Type).InputsFor(Good.FirePot).All(input => smith.Input(input.Item1) >= input.Item2)) return Good.FirePot;
        // Otherwise whichever of swords and bows is scarcer is made, with ties going to Bow.
        return swords < bows ? Good.Sword : Good.Bow;
    }

    /// <summary>The tool an unstaffed building of the player waits for, the longest waiting first; null
    /// when none waits for a tool the player's faction can make.</summary>
    private Good? ChooseTool(int player)
    {
        foreach (Building building in _unstaffed)
            if (building.Player == player && building.WaitingForTool
                && ProductionRules.For(building.Type)?.Tool is Good tool && FactionRules.CanMake(tool, _factions[player])) return tool;
        return null;
    }

    private bool Eat(Building mine, Recipe recipe)
    {
        Good eaten = recipe.FavouriteFood!.Value;
        // Preference order is the favourite food itself, then any food eaten as the favourite,
        // then any food at all. Within each step the order of ProductionRules.Foods decides.
        Good? ate = mine.Input(eaten) > 0 ? eaten
            : ProductionRules.Foods.Where(f => ProductionRules.EatenAs(f) == eaten && mine.Input(f) > 0).Select(f => (Good?)f).FirstOrDefault();
        ate ??= ProductionRules.Foods.Where(f => mine.Input(f) > 0).Select(f => (Good?)f).FirstOrDefault();
        if (ate is not Good food) return false;
        mine.TakeInput(food);
        // Food that counts as the favourite buys FavouriteFoodAttempts digs; anything else buys
        // OtherFoodAttempts.
        mine.MineAttempts += ProductionRules.EatenAs(food) == eaten ? ProductionRules.FavouriteFoodAttempts : ProductionRules.OtherFoodAttempts;
        MarkChanged(mine);
        return true;
    }

    private bool Dig(HexCoord mine, Recipe recipe)
    {
        HexCoord spot;
        // Rejection sampling over the bounding square. The centre offset always passes the
        // distance test, so the loop ends.
        do
        {
            spot = mine + new HexCoord(_random.Next(-recipe.Radius, recipe.Radius + 1), _random.Next(-recipe.Radius, recipe.Radius + 1));
        } while (HexCoord.Distance(mine, spot) > recipe.Radius);
        if (!_map.Contains(spot)) return false;
        int index = _map.IndexOf(spot);
        if (_deposit[index] != (byte)recipe.Resource || _depositAmount[index] == 0) return false;
        // Rich deposits of 4 or more always yield. Smaller ones yield 25% per unit, so an amount
        // of 2 succeeds when the roll is below 50.
        int chance = _depositAmount[index] >= 4 ? 100 : 25 * _depositAmount[index];
        if (_random.Next(100) >= chance) return false;
        // The last unit taken also clears the deposit type, so the tile stops matching any
        // resource.
        if (--_depositAmount[index] == 0) _deposit[index] = 0;
        return true;
    }

    private bool TrySendGeologist(int player, HexCoord center)
    {
        // The first survey tile is the nearest grass or mountain tile within radius 4, with ties broken by row
        // and then column.
        HexCoord? tile = SurveyTiles(center).OrderBy(t => (HexCoord.Distance(center, t), t.Y, t.X)).Cast<HexCoord?>().FirstOrDefault();
        int chosen = -1;
        int nearest = int.MaxValue;
        for (int id = 0; id < _settlerCount; id++)
        {
            ref Settler worker = ref _settlers[id];
            // Only living, idle geologists of the player that are not surveying are considered.
            // State 0 counts as idle.
            if (worker.Kind != SettlerKind.Geologist || worker.Player != player || worker.Dead || worker.Surveying || worker.State != 0) continue;
            int distance = HexCoord.Distance(worker.Tile, center);
            // The nearest geologist that can reach the first survey tile is chosen, or the centre
            // when none exists. On a tie the lower id wins because the comparison is strict.
            if (distance < nearest && _regions.Connected(worker.Tile, tile ?? center)) { chosen = id; nearest = distance; }
        }
        if (chosen < 0) return false;
        ref Settler geologist = ref _settlers[chosen];
        // Without a survey tile the geologist is not marked surveying, so ContinueSurvey resets it
        // to idle straight away, yet the call still reports true.
        if (tile is HexCoord start)
        {
            geologist.Surveying = true;
            geologist.SurveyTile = start;
        }
        ContinueSurvey(chosen, ref geologist);
        return true;
    }

    private void ContinueSurvey(int id, ref Settler s)
    {
        // Tries up to 8 targets. Each tile that cannot be walked to goes into the shared skip set
        // so the next search passes over it.
        for (int tries = 0; s.Surveying && tries < 8; tries++)
        {
            if (NextSurveyTile(id, s) is not HexCoord tile) break;
            s.SurveyTile = tile;
            if (TryStartWalk(id, ref s, tile, SettlerTask.ToSurvey, 0)) return;
            _surveySkipped.Add(_map.IndexOf(tile));
        }
        // Nothing left to walk to: the search is over.
        _surveySkipped.Clear();
        s.Surveying = false;
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        s.WakeTick = int.MaxValue;
    }

    private HexCoord? NextSurveyTile(int id, in Settler s)
    {
        // Visited marks use a rising stamp, so nothing needs clearing between calls. When the
        // stamp reaches int.MaxValue the array is wiped and counting restarts at 1.
        if (_surveySeen.Length != _map.TileCount) _surveySeen = new int[_map.TileCount];
        int stamp = ++_surveyStamp;
        if (stamp == int.MaxValue)
        {
            Array.Clear(_surveySeen);
            _surveyStamp = stamp = 1;
        }
        HexCoord origin = s.SurveyTile;
        Dictionary<int, (Resource Resource, int Amount)> known = _markers[s.Player];
        _surveyQueue.Clear();
        // Breadth-first from the current survey tile. The origin itself is checked first and can
        // be returned again while it has no marker.
        _surveyQueue.Enqueue(_map.IndexOf(origin));
        _surveySeen[_map.IndexOf(origin)] = stamp;
        while (_surveyQueue.TryDequeue(out int index))
        {
            HexCoord coord = _map.CoordOf(index);
            // A candidate must be unmarked for the player, not skipped, not blocked, reachable by
            // this settler, and not already the target of another of the player's surveying
            // geologists.
            if (!known.ContainsKey(index) && !_surveySkipped.Contains(index) && !_obstacles.IsBlocked(coord)
                && _regions.Connected(s.Tile, coord) && !HeadedForBy(s.Player, id, coord)) return coord;
            foreach (HexDirection direction in HexDirections.All)
            {
                HexCoord next = coord + HexDirections.Offset(direction);
                // The flood spreads only across grass and mountain, where deposits lie, so survey
                // targets stay inside the patch that holds the origin.
                if (!_map.Contains(next) || _map[next] is not (Terrain.Grass or Terrain.Mountain)) continue;
                int nextIndex = _map.IndexOf(next);
                if (_surveySeen[nextIndex] == stamp) continue;
                _surveySeen[nextIndex] = stamp;
                _surveyQueue.Enqueue(nextIndex);
            }
        }
        return null;
    }

    private bool HeadedForBy(int player, int self, HexCoord tile)
    {
        for (int id = 0; id < _settlerCount; id++)
            if (id != self && _settlers[id] is { Kind: SettlerKind.Geologist, Surveying: true, Dead: false } other
                && other.Player == player && other.SurveyTile == tile) return true;
        return false;
    }

    private IEnumerable<HexCoord> SurveyTiles(HexCoord center)
    {
        const int radius = 4;
        for (int dy = -radius; dy <= radius; dy++)
        for (int dx = -radius; dx <= radius; dx++)
        {
            HexCoord tile = center + new HexCoord(dx, dy);
            // Tiles come out in row-major order; TrySendGeologist sorts them by distance.
            if (_map.Contains(tile) && HexCoord.Distance(center, tile) <= radius && _map[tile] is Terrain.Grass or Terrain.Mountain) yield return tile;
        }
    }

    private void ApplyTerritoryChanges()
    {
        if (_territory.Changes.Count > 0) _landChanged = true;
        const int sectorSize = 16;
        // Sectors are 16 tiles wide, so 100 columns make 7 sector columns.
        int sectorColumns = (_map.Columns + sectorSize - 1) / sectorSize;
        foreach ((HexCoord tile, int before, int after) in _territory.Changes)
        {
            (int sectorX, int sectorY) = Sectors.Of(tile);
            int sectorIndex = sectorY * sectorColumns + sectorX;
            // At most one TerritoryChanged event per sector per tick. It carries the sector's
            // corner tile.
            if (_territoryEventTick[sectorIndex] != Tick)
            {
                _territoryEventTick[sectorIndex] = Tick;
                _events.Add(new WorldEvent { Kind = WorldEventKind.TerritoryChanged, Entity = -1, Tile = new HexCoord(sectorX * sectorSize, sectorY * sectorSize) });
            }
            // _buildingAt stores id + 1, with 0 for none. A demolishable building of the player
            // who just lost the tile starts coming down.
            if (before >= 0 && _buildingAt[_map.IndexOf(tile)] is int marker && marker > 0 && _buildings[marker - 1] is { } building
                && building.Player == before && !building.Demolishing && BuildingRules.IsDemolishable(building.Type)) StartDemolition(building);
        }
    }

    private void RemoveIfEmptyPile(Building building)
    {
        // Only an idle pile with nothing stored is removed.
        if (building.Type == BuildingType.Pile && building.InputTotal == 0 && building.Idle) RemoveBuilding(building);
    }

    private void StartDemolition(Building building)
    {
        // Marking the building as demolishing before UpdateSupplier delists it, so no carrier is
        // sent to fetch from it.
        building.Demolishing = true;
        building.Priority = false;
        MarkChanged(building);
        UpdateSupplier(building);
        _unstaffed.Remove(building);
        _demolishing.Add(building);
        // Only idle workers and idle, non-escorting guards are released now. Busy ones stay until
        // they finish.
        if (building.Worker >= 0)
        {
            ref Settler worker = ref _settlers[building.Worker];
            if (worker.State == SettlerState.Idle) ReleaseWorker(building.Worker, ref worker, building);
        }
        // The id lists are copied because releasing a settler removes it from the list being
        // walked.
        foreach (int id in building.ExtraWorkerIds.ToList())
            if (_settlers[id].State == SettlerState.Idle) ReleaseWorker(id, ref _settlers[id], building);
        foreach (int id in building.GuardIds.ToList())
        {
            ref Settler guard = ref _settlers[id];
            if (guard.State == SettlerState.Idle && guard.Escorting < 0) ReleaseGuard(id, ref _settlers[id], building);
        }
        // Expansion sites of the building are demolished with it. Each is demolished only once,
        // since ones already demolishing are skipped.
        foreach (Building site in building.ExpansionSites) if (!site.Demolishing) StartDemolition(site);
        // A post being demolished drives the garrison out into the field.
        foreach (int id in building.GarrisonIds.ToList()) LeaveGarrison(id, ref _settlers[id], building);
    }

    private void ReleaseWorker(int id, ref Settler s, Building home)
    {
        if (home.Worker == id) home.Worker = -1;
        else home.ExtraWorkerIds.Remove(id);
        // The released settler becomes a homeless carrier with 0 hp, and an event announces the
        // change.
        _caravansAt[s.Player].RemoveIfPresent(id);
        s.Kind = SettlerKind.Carrier;
        s.Hp = 0;
        s.Home = -1;
        _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = id, Tile = s.Tile, SettlerKind = s.Kind, Home = -1 });
        BecomeIdleCarrier(id, ref s);
    }

    private void FinishDemolitions()
    {
        // A building is removed only once it is idle and has no expansion sites left.
        // RemoveBuilding drops it from _demolishing, so i is stepped back to visit the element
        // that shifted into its place.
        for (int i = 0; i < _demolishing.Count; i++)
            if (_demolishing[i].Idle && _demolishing[i].ExpansionSites.Count == 0)
                RemoveBuilding(_demolishing[i--]);
    }

    /// <summary>
    /// Takes a building off the map for good: its tiles are freed and left to regrow, it leaves every
    /// list it was on, and a claim it held is given up. It keeps its id and its place among the
    /// buildings.
    /// </summary>
    private void RemoveBuilding(Building building)
    {
        // Removed is set first so the UpdateSupplier call below delists the building from every
        // index.
        building.Removed = true;
        if (building.IsLevelling) EndLevelling(building);
        _sites.Remove(building);
        _consumers.Remove(building);
        _storages.Remove(building);
        _military.Remove(building);
        _unstaffed.Remove(building);
        _demolishing.Remove(building);
        // Detaches an expansion from its parent, which lets the parent's demolition finish.
        if (building.Expands >= 0) _buildings[building.Expands].ExpansionSites.Remove(building);
        UpdateSupplier(building);
        // Expansion types leave the tile, obstacle and footprint maps untouched.
        if (!BuildingRules.IsExpansion(building.Type))
        {
            int at = _map.IndexOf(building.Tile);
            // Clears the anchor only if it still points at this building.
            if (_buildingAt[at] == building.Id + 1) _buildingAt[at] = 0;
            // Only a finished building was ever made solid.
            if (!building.IsSite) _obstacles.Free(Body(building));
            foreach (HexCoord t in Body(building)) _bodyAt[_map.IndexOf(t)] = false;
            foreach (HexCoord t in building.Footprint)
            {
                int index = _map.IndexOf(t);
                // A footprint tile is cleared only while it still belongs to this building.
                if (_footprintAt[index] == building.Id + 1) _footprintAt[index] = 0;
                // The ground keeps its cleared look until the drawn terrain's regrow time is up;
                // Regrow then redraws it.
                if (!_map.HasCosmetic(index)) continue;
                _regrowAt[index] = Tick + TerrainRules.Info(_map.DrawnAt(index)).RegrowTicks;
                _regrowing.Enqueue((_regrowAt[index], index));
            }
        }
        if (building.Claiming && _territory is not null)
        {
            _territory.RemoveClaim(building.Id, _hasBuilding);
            // Dropping the claim can hand tiles to other owners, and ApplyTerritoryChanges may
            // then start demolishing buildings there.
            ApplyTerritoryChanges();
        }
        building.Claiming = false;
        _events.Add(new WorldEvent { Kind = WorldEventKind.BuildingRemoved, Entity = building.Id, Tile = building.Tile, Player = building.Player, BuildingType = building.Type });
    }

    public int SpawnPriest(int player, HexCoord tile) => Spawn(SettlerKind.Priest, player, tile, -1, 0);
    public void GrantMana(int player, int amount) => AddMana(player, amount);
    /// <summary>
    /// The cost depends on how many times the player has cast this spell, stored at player *
    /// SpellRules.Count + spell.
    /// </summary>
    public int SpellCost(int player, Spell spell) => SpellRules.Cost(spell, _spellCasts[player * SpellRules.Count + (int)spell]);
}
