/*
 * Runs the fixed-step world tick and keeps the ground's worn and regrown look in step with the
 * simulation. Step raises Tick and clears the per-tick result and event buffers. It then applies
 * commands, advances each awake settler and runs passes gated by Tick modulo fixed intervals.
 * Walking raises a tile's wear through WearIn, FadeWear lowers it and Regrow ends pending asphalt;
 * all three route through SetWear and RedrawGround, which emit WearChanged and TerrainChanged
 * events. ComputeStateHash folds Tick, the random state and the world's arrays and collections
 * into one FNV-1a value, in a fixed order.
 */
using System.Collections.Immutable;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
#pragma warning disable S107 // many paired SOA arrays indexed together: splitting means parallel structs or index-pair tuples

namespace Settlings.Sim;

/// <summary>Fixed-step tick pipeline: player commands are applied at the start of a step (ticks are the
/// networked simulation clock); then settler state machines advance and the periodic passes run.</summary>
public sealed partial class World
{
    /// <summary>The rock lying on a tile, if any.</summary>
    public HexCoord? RockAt(HexCoord tile) =>
        _map.Contains(tile) && _rockAt[_map.IndexOf(tile)] > 0
            ? _map.CoordOf(_rockAt[_map.IndexOf(tile)] - 1)
            : null;

    /// <summary>The deposit under a tile: its size and how many units of rock it held when the map was drawn.</summary>
    public (RockSize Size, int Levels) RockOn(HexCoord tile) => (_rockSize[_map.IndexOf(tile)], _rockInitial[_map.IndexOf(tile)]);

    /// <summary>Plants a tree on a free tile. <paramref name="mature"/> starts it grown.</summary>
    public bool TryPlantTree(HexCoord tile, bool mature)
    {
        // Returns false for off-map tiles and for terrain where trees cannot grow.
        if (!_map.Contains(tile) || !TerrainRules.CanGrowTrees(_map[tile])) return false;
        int index = _map.IndexOf(tile);
        // The tile must be wholly free: no building footprint, tree, rock, crop or any wear, so
        // even a faint footpath blocks planting.
        if (_footprintAt[index] != 0 || _treeMatureTick[index] != 0 || _rockAt[index] != 0 || _cropRipeTick[index] != 0 || _map.WearAt(index) != Wear.None) return false;
        // The stored value is the tick the tree matures, and 0 means no tree, so a mature tree
        // planted at Tick 0 is stored as 1. Otherwise, at Tick 100 with a growth time of 300, the
        // tree matures at 400.
        _treeMatureTick[index] = mature ? Math.Max(Tick, 1) : Tick + TerrainRules.TreeGrowTicks(_map[tile], Rules.TreeGrowTicks);
        EmitTreePlanted(tile, _treeMatureTick[index]);
        return true;
    }

    /// <summary>Advances one tick without player commands.</summary>
    public void Step() => Step(default);

    /// <summary>Advances one tick, applying the given player commands first, in the order received; then settler state
    /// machines advance and the periodic passes run.</summary>
    public void Step(ReadOnlySpan<PlayerCommand> commands)
    {
        // Tick rises before anything else, so commands and passes in this step all see the new
        // tick, and the first Step runs as tick 1.
        Tick++;
        // Results and events cover only the current step, so callers must read them after Step and
        // before the next call.
        _commandResults.Clear();
        _events.Clear();
        _eventPaths.Clear();
        foreach (PlayerCommand command in commands)
            _commandResults.Add(new CommandResult(command.Player, command.Sequence, Apply(in command)));
        if (_notices.Count > 0) ServeNotices();
        // Settlers run once per tick in index order. One whose WakeTick is still ahead is skipped,
        // and states other than the three below do nothing here.
        for (int index = 0; index < _settlerCount; index++)
        {
            // Taken by ref so each state handler's changes land in the array itself.
            ref Settler settler = ref _settlers[index];
            if (Tick < settler.WakeTick) continue;
            switch (settler.State)
            {
                case SettlerState.Walking: StepAlongPath(index, ref settler); break;
                case SettlerState.Working: FinishWork(index, ref settler); break;
                case SettlerState.Idle: LookForWork(index, ref settler); break;
            }
        }
        StaffBuildings();
        // Herds regrow every 14th tick, and only while any herds exist.
        if (_herds.Count > 0 && Tick % 14 == 0) RegrowHerds();
        // Recruiting and garrison manning share one interval, with Recruit running first on the
        // same tick.
        if (Tick % Rules.RecruitCheckTicks == 0)
        {
            Recruit();
            ManGarrisons();
        }
        if (_docks.Count > 0) UpdateDocks();
        if (_warships.Count > 0) UpdateWarships();
        if (_military.Count > 0) ShootFromTowers();
        if (Tick % Rules.StrengthTicks == 0) UpdateStrength();
        if (Tick % Rules.StatusCheckTicks == 0) CheckStatus();
        UpdateEffects();
        DispatchCarriers();
        FinishDemolitions();
        // Carriers are sent home only on ticks where _landChanged is set.
        if (_landChanged) BringCarriersHome();
        Regrow();
        // Fading is checked only every 14th tick, so a tile can fade up to 13 ticks after its
        // FadeTicks has passed.
        if (Tick % 14 == 0 && _wearing.Count > 0) FadeWear();
    }

    /// <summary>Resets a tile's ground to bare and redraws it.</summary>
    private void ClearGround(HexCoord tile)
    {
        // Zeroing the wear steps leaves the tile in _wearing until FadeWear sees the zero and
        // drops it.
        int index = _map.IndexOf(tile);
        // Clearing the pending regrow tick makes any queued regrow entry for this tile stale, so
        // Regrow will skip it.
        _regrowAt[index] = 0;
        _wearSteps[index] = 0;
        SetWear(index, Wear.None);
        RedrawGround(index);
    }

    /// <summary>The ground step's rule: ploughed keeps its lines, asphalt holds while a regrow is pending or a building stands, everything else shows what its wear is.</summary>
    private void RedrawGround(int index)
    {
        // A pending regrow keeps asphalt whatever stands on the tile; otherwise a building keeps
        // it unless it is a pile or sits on cleared ground.
        bool keepsAsphalt = _regrowAt[index] != 0
            || (_footprintAt[index] != 0 && _buildings[_footprintAt[index] - 1].Type != BuildingType.Pile
                && _map.TerrainAt(index) is not Terrain.Cleared);
        // A null look means the tile shows no cosmetic overlay.
        Terrain? look = keepsAsphalt ? Terrain.Road : PathRules.Look(_map.WearAt(index));
        // Nothing is stored or announced when the drawn look would not change, so repeated redraws
        // emit no duplicate TerrainChanged events.
        if (_map.HasCosmetic(index) ? _map.DrawnAt(index) == look : look is null) return;
        _map.SetDrawnAt(index, look);
        // The event's Amount carries the newly drawn terrain as its integer value.
        _events.Add(new WorldEvent { Kind = WorldEventKind.TerrainChanged, Entity = -1, Tile = _map.CoordOf(index), Amount = (int)_map.DrawnAt(index) });
    }

    /// <summary>Wears a tile a settler steps on, raising its wear level once enough steps have built up.</summary>
    private void WearIn(int index)
    {
        // Only wearable terrain wears, and never under a building footprint or a tree; such steps
        // also leave _lastWalked unchanged.
        if (!TerrainRules.Info(_map.TerrainAt(index)).Wears || _footprintAt[index] != 0 || _treeMatureTick[index] != 0) return;
        _lastWalked[index] = Tick;
        // A step count of 0 means the tile is not yet tracked, so the first step adds it to
        // _wearing exactly once.
        if (_wearSteps[index] == 0) _wearing.Add(index);
        // Steps stop at the Road threshold, which keeps the ushort counter bounded however often a
        // tile is walked.
        if (_wearSteps[index] < PathRules.Steps(Wear.Road)) _wearSteps[index]++;
        // The grade comes from the thresholds: a count at or above the Path threshold but below
        // the Road threshold gives Path, and a count below both gives None.
        Wear wear = _wearSteps[index] >= PathRules.Steps(Wear.Road) ? Wear.Road
            : _wearSteps[index] >= PathRules.Steps(Wear.Path) ? Wear.Path : Wear.None;
        // When the grade is unchanged, no event is raised and no redraw happens.
        if (wear == _map.WearAt(index)) return;
        SetWear(index, wear);
        RedrawGround(index);
    }

    /// <summary>
    /// Writes the wear to the map and raises WearChanged only on a real change; callers redraw the
    /// ground themselves afterwards.
    /// </summary>
    private void SetWear(int index, Wear wear)
    {
        if (_map.WearAt(index) == wear) return;
        _map.SetWearAt(index, wear);
        _events.Add(new WorldEvent { Kind = WorldEventKind.WearChanged, Entity = -1, Tile = _map.CoordOf(index), Amount = (int)wear });
    }

    /// <summary>Drops tiles whose wear is gone from the list, and fades tiles left unwalked for <see cref="PathRules.FadeTicks"/> by one grade.</summary>
    private void FadeWear()
    {
        // Entries are removed by swapping in the last entry and stepping i back, so the swapped-in
        // entry is checked in this same pass. This reorders _wearing, and that order feeds the
        // state hash.
        for (int i = 0; i < _wearing.Count; i++)
        {
            int index = _wearing[i];
            // A zero count, as left by ClearGround, drops the tile from tracking.
            if (_wearSteps[index] == 0) { _wearing[i--] = _wearing[^1]; _wearing.RemoveAt(_wearing.Count - 1); continue; }
            // Tiles walked within the last FadeTicks keep their grade.
            if (Tick - _lastWalked[index] < PathRules.FadeTicks) continue;
            Wear fadesTo = _map.WearAt(index);
            // A tile already at None that still has steps is reset to zero steps and dropped.
            if (fadesTo == Wear.None) { _wearSteps[index] = 0; _wearing[i--] = _wearing[^1]; _wearing.RemoveAt(_wearing.Count - 1); continue; }
            fadesTo--;
            // The count is set to the lower grade's threshold but never below 1, so a tile falling
            // to None stays tracked. Road fades to Path after one FadeTicks, Path fades to None
            // after another, and a further one drops the tile at the None check above.
            _wearSteps[index] = (ushort)Math.Max(1, PathRules.Steps(fadesTo));
            _lastWalked[index] = Tick; // every grade fades across one FadeTicks
            SetWear(index, fadesTo);
            RedrawGround(index);
        }
    }

    /// <summary>
    /// Takes entries from the front of _regrowing while their tick has come, and ends pending
    /// asphalt on each tile whose entry is still current.
    /// </summary>
    private void Regrow()
    {
        while (_regrowing.Count > 0 && _regrowing.Peek().Tick <= Tick)
        {
            (int tick, int index) = _regrowing.Dequeue();
            // An entry is stale if _regrowAt no longer holds its tick, for example after being
            // cleared or rescheduled. It is also skipped if a non-pile building stands on the
            // tile, and in that case _regrowAt stays set, so the tile keeps its asphalt.
            if (_regrowAt[index] != tick || (_footprintAt[index] != 0 && _buildings[_footprintAt[index] - 1].Type != BuildingType.Pile)) continue;
            // Clearing the pending tick lets RedrawGround fall back to the look of the tile's
            // wear.
            _regrowAt[index] = 0;
            RedrawGround(index);
        }
    }

    /// <summary>FNV-1a over the sim's state: the game's per-tick fingerprint.</summary>
    public ulong ComputeStateHash()
    {
        // Every value below is added in a fixed order, so two worlds match only if they hold the
        // same state and the same order in their collections.
        var hash = new Fnv1a();
        hash.Add(Tick); hash.Add(_random.State);
        for (int i = 0; i < _map.TileCount; i++)
            if (_map.HasCosmetic(i) || _regrowAt[i] != 0) hash.Add(i ^ ((int)_map.DrawnAt(i) << 24) ^ (_regrowAt[i] << 3));
        // Walks _wearing in its current order, so the swap-removals in FadeWear must run
        // identically for hashes to agree.
        foreach (int index in _wearing) hash.Add(index ^ ((int)_map.WearAt(index) << 26) ^ (_wearSteps[index] << 8) ^ _lastWalked[index]);
        for (int i = 0; i < _settlerCount; i++)
        {
            ref Settler s = ref _settlers[i];
            hash.Add((int)s.Kind | ((int)s.State << 8) | ((int)s.Task << 16) | (s.Player << 24));
            hash.Add(s.Rank | (s.Hp << 4) | (s.Field ? 1 : 0) << 30);
            hash.Add(s.LeftTower);
            hash.Add(s.Foe);
            hash.Add(s.Assault);
            hash.Add(s.HeldUntil);
            hash.Add(s.ScoutFrom.X | (s.ScoutFrom.Y << 16));
            hash.Add((s.Answering ? 1 : 0) | (s.Resume ? 2 : 0) | (s.Retreating ? 4 : 0) | (_map.IndexOf(s.OrderedTo) << 3));
            // Optional fields are added only when the settler's kind or flags make them
            // meaningful.
            if (s.HasPendingWalk) hash.Add((_map.IndexOf(s.PendingGoal) << 8) | (int)s.PendingTask);
            if (s.Kind == SettlerKind.Pioneer) hash.Add((_map.IndexOf(s.PioneerAt) << 2) | (s.Pioneering ? 1 : 0) | (s.Dismissed ? 2 : 0));
            hash.Add(s.Tile.X); hash.Add(s.Tile.Y);
            hash.Add(s.WakeTick | ((int)s.Pace << 29));
            hash.Add(s.DamageCarry); hash.Add(s.Carrying is { } carried ? (byte)carried + 1 : 0); hash.Add(s.Pack);
            // 12 is used here only as a shift amount, as it is elsewhere
            // in this method.
            if (s.Kind == SettlerKind.Trader) hash.Add(s.Trade ^ ((byte)s.ReturnGood << 20) ^ (s.ReturnAmount << 26) ^ (s.WaitUntil << 3) ^ (s.Halted ? 1 << 30 : 0) ^ ((int)s.HaltedTask << 12));
            if (MilitaryRules.IsGuard(s.Kind)) hash.Add(s.Escorting);
            if (Boats.IsBoat(s.Kind)) hash.Add(s.DockId);
            if (s.Kind == SettlerKind.Warship) { hash.Add((s.Ammunition | (s.Patrolling ? 1 << 8 : 0) | (s.PatrolBack ? 1 << 9 : 0) | (s.Halting ? 1 << 10 : 0))); hash.Add(s.NextShot ^ (s.NextVolley << 8) ^ (s.NextLoad << 16)); hash.Add(s.AimUnit ^ (s.AimBuilding << 12)); }
            if (s.Lost) hash.Add(-7);
            if (s.ExportTo != -1) hash.Add(s.ExportTo);
        }
        foreach (Building building in _buildings)
        {
            hash.Add(building.Player | ((int)building.Type << 8));
            hash.Add(building.Tile.X); hash.Add(building.Tile.Y); hash.Add(building.Turn);
            hash.Add((int)building.Stage | (building.BuildProgress << 8) | ((building.Priority ? 1 : 0) << 24) | ((building.Demolishing ? 1 : 0) << 25) | ((building.Removed ? 1 : 0) << 26));
            hash.Add(building.Worker | (building.WaitingForTool ? 1 << 30 : 0));
            hash.Add(building.Expands ^ ((int)building.Expansions << 24) ^ (building.GuardsWanted << 28));
            if (building.WorkCenter is { } workCenter) hash.Add(workCenter.X | (workCenter.Y << 16));
            foreach (int guard in building.GuardIds) hash.Add(guard);
            foreach (int extra in building.ExtraWorkerIds) hash.Add(extra);
            if (building.Type == BuildingType.Dock)
            {
                foreach (var need in building.BoatOrders) hash.Add((int)need);
                hash.Add(building.BoatReadyTick ^ (building.Crewing ? 1 << 30 : 0) ^ (building.Berth.X << 4) ^ (building.Berth.Y << 16));
                foreach (var (item, queued) in building.Outbound) { (int player, Good good) = item; hash.Add((player << 16) ^ ((byte)good << 8) ^ queued); }
                for (int g = 0; g < building.Imports.Length; g++) if (building.Imports[g] != 0) hash.Add((g << 16) | building.Imports[g]);
                foreach (int passenger in building.Passengers) hash.Add(passenger);
                hash.Add(building.PeopleIncoming[0] | (building.PeopleIncoming[1] << 8) | (building.PeopleIncoming[2] << 16));
                if (building.Expedition is { } gathering) { hash.Add((int)gathering.Phase | (_map.IndexOf(gathering.Target) << 2)); hash.Add(gathering.Called[0] | (gathering.Called[1] << 8) | (gathering.Called[2] << 16)); foreach (int crew in gathering.Crew) hash.Add(crew); }
            }
            hash.Add(building.InputTotal); hash.Add(building.InputIncoming); hash.Add(building.OutputStock); hash.Add(building.OutputReserved);
            foreach (Good good in Goods.All) if (building.Output(good) != 0) hash.Add(((byte)good << 16) | building.Output(good));
        }
        // Adds the mature-tick value of every tile, zeros included, so each tile's position is
        // carried by iteration order.
        foreach (int index in _treeMatureTick) hash.Add(index);
        // Rock data is added only for tiles whose _stone entry is nonzero.
        for (int i = 0; i < _stone.Length; i++) if (_stone[i] != 0) hash.Add((i << 8) | _stone[i] ^ (_rockInitial[i] << 16) ^ ((byte)_rockSize[i] << 24));
        for (int i = 0; i < _cropRipeTick.Length; i++) if (_cropRipeTick[i] != 0 || _fishTaken[i] != 0) { hash.Add(i); hash.Add(_cropRipeTick[i]); hash.Add(_fishTaken[i] | (_fishTakenTick[i] << 8)); }
        if (_territory is not null)
        {
            foreach (short owned in _territory.Owners) hash.Add(owned);
            for (int i = 0; i < _territory.Stakes.Length; i++) if (_territory.Stakes[i] != 0) hash.Add((i << 4) | (ushort)_territory.Stakes[i]);
        }
        for (int player = 0; player < PlayerCount; player++)
        {
            hash.Add((byte)_status[player] | (_progress[player] << 8) | ((byte)_factions[player] << 28));
            hash.Add(_edges[player] ? 1 : 0);
            hash.Add(_mana[player]); hash.Add(_scoutReady[player]);
            for (int spell = 0; spell < SpellRules.Count; spell++) hash.Add(_spellCasts[(player * SpellRules.Count) + spell]);
        }
        foreach (var (player, spell, tile, ticks) in _effects) hash.Add(player | ((int)spell << 8) | (_map.IndexOf(tile) << 12) ^ ticks);
        for (int i = 0; i < _relations.Length; i++) hash.Add((byte)_relations[i]);
        foreach (int team in _teams) hash.Add(team);
        foreach (Notice note in _notices) hash.Add(note.A | (note.B << 8) | ((byte)note.To << 16) ^ (note.Tick << 4));
        foreach (Proposal proposal in _proposals) hash.Add(proposal.From | (proposal.To << 8) | ((byte)proposal.Relation << 16));
        hash.Add(_nextAgreementId);
        foreach (Agreement agreement in _agreements)
        {
            hash.Add(agreement.Id);
            hash.Add(agreement.Giver | (agreement.Receiver << 8) | ((byte)agreement.Good << 16) | (agreement.Amount << 24));
            hash.Add(agreement.Batches | (agreement.Sent << 8) ^ (agreement.KeepAbove << 16));
            hash.Add(agreement.IntervalTicks);
            hash.Add(agreement.NextTick);
            hash.Add((byte)agreement.ReturnGood | (agreement.ReturnAmount << 8) | ((agreement.Open ? 1 : 0) << 16) | (agreement.Missed << 17));
        }
        foreach (var ((player, good), draught) in _beachImports) hash.Add((player << 8) ^ (byte)good ^ (draught << 24));
        foreach (var (key, (sender, player, shore, fleet)) in _expeditionsAfloat) { hash.Add(key ^ (sender << 16) ^ (player << 20) ^ (_map.IndexOf(shore) << 4)); foreach (int id in fleet) hash.Add(id); }
        foreach (var (sender, boats) in _aboard) { hash.Add(sender); foreach (int boat in boats) hash.Add(boat); }
        hash.Add(Winner);
        for (int i = 0; i < _deposit.Length; i++) if (_deposit[i] != 0) hash.Add((i << 12) | (_deposit[i] << 8) | _depositAmount[i]);
        for (int player = 0; player < PlayerCount; player++)
            foreach ((HexCoord tile, Resource kind, int amount) in Markers(player))
                hash.Add((player << 24) ^ (_map.IndexOf(tile) << 8) ^ ((int)kind << 4) ^ amount);
        // Altitude is added for every tile, whether or not it has changed.
        for (int i = 0; i < _map.TileCount; i++) hash.Add(_map.AltitudeAt(i));
        foreach (Building building in _buildings) { hash.Add(building.MineAttempts | (building.LevelTarget << 16) | (building.Diggers << 24)); hash.Add((building.Stopped ? 1 : 0) | ((byte)building.Making << 1) | ((int)building.Problem << 9) | (building.RecruitRank << 16) | ((building.Recruiting ? 1 : 0) << 20)); hash.Add(building.GarrisonTarget is { } target ? 1 + (target.Item1 * 16 + target.Item2) : 0); }
        foreach (int abroad in _strengthAbroad) hash.Add(abroad);
        for (int player = 0; player < _orders.Length; player++)
        {
            hash.Add(_ordersAuto[player] ? 1 : 0);
            hash.Add(_orders[player].Count);
            foreach (Good good in _orders[player]) hash.Add((byte)good);
        }
        for (int i = 0; i < _settlerCount; i++) if (_settlers[i].Surveying) hash.Add((i << 20) | _map.IndexOf(_settlers[i].SurveyTile));
        // The accumulator is passed by ref so wildlife values are folded into this same hash
        // before the final value is read.
        HashWildlife(ref hash);
        return hash.Value;
    }
}
