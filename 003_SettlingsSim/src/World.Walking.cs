/*
 * Moves settlers across the map and decides what each one does on arrival. TryStartWalk (or
 * TryStartSail for boats) fills the settler's own Path buffer, may trim it, and sets the pace.
 * BeginWalk then prices each step, reserves the path and emits a Walk event. StepAlongPath runs
 * once per wake and advances one tile; it then stops, reroutes, starts a pending walk, schedules
 * the next step, or calls Arrive at the end. Arrive switches on the task to start work, hand goods
 * over or go idle, and a zero-length path makes TryStartWalk call Arrive at once, so the two can
 * nest.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim.Pathfinding;

namespace Settlings.Sim;

/// <summary>
/// The single source of truth for the simulation.
/// </summary>
public sealed partial class World
{
    /// <summary>
    /// The faction's work time for this building type is combined with the grazing percent read
    /// from the map at the building's own tile.
    /// </summary>
    private int WorkTicks(Building home) => ProductionRules.WithGrazing(
        FactionRules.WorkTicks(home.Type, _factions[home.Player]),
        ProductionRules.GrazingPercent(home.Type, _map, home.Tile));

    /// <summary>
    /// Reached from StepAlongPath once the path runs out (state already Idle), or directly from
    /// TryStartWalk when the path is empty; every change is written through the ref.
    /// </summary>
    private void Arrive(int id, ref Settler s)
    {
        // Arriving ends any halt a caravan was holding.
        if (s.Kind == SettlerKind.Trader) s.Halted = false;
        var settler = s;

        // A pioneer that was dismissed becomes an idle carrier again.
        if (settler.Kind == SettlerKind.Pioneer && settler.Dismissed)
        {
            BecomeCarrierAgain(id, ref s);
            return;
        }
        // Dispatches on the task the walk was started with; a task with no case throws at the
        // default.
        switch (s.Task)
        {
            case SettlerTask.ToShovel:
                TakeShovel(id, ref s);
                break;
            case SettlerTask.ToStake:
                // The taken-stakes lookup runs before CanStake is asked; if staking is refused,
                // the pioneer carries on pioneering instead of starting Stake work.
                FindStakesTaken(id, s.Player);
                if (CanStake(s.Player, s.Target, s.PioneerAt))
                    StartWork(id, ref s, Rules.StakeTicks, SettlerTask.Stake);
                else
                    ContinuePioneering(id, ref s);
                break;
            case SettlerTask.ToGuardPost:
                GuardHome(id, ref s);
                break;
            case SettlerTask.Escort:
                GuardArrive(id, ref s);
                break;
            case SettlerTask.ToResource:
                // Gathering time comes from the home building, so s.Home must index a building in
                // _buildings.
                StartWork(id, ref s, WorkTicks(_buildings[s.Home]), SettlerTask.Gather);
                break;
            case SettlerTask.ToPlantSite:
                StartWork(id, ref s, WorkTicks(_buildings[s.Home]), SettlerTask.Plant);
                break;
            case SettlerTask.CarryHome:
                {
                    // The good is read before Drop clears Carrying; Carrying must hold a value
                    // here, or .Value throws.
                    var home = _buildings[s.Home];
                    var dropped = s.Carrying!.Value;
                    Drop(id, ref s);

                    var recipe = ProductionRules.For(home.Type);
                    // A hunting home does not take the dropped good into its output; the worker
                    // starts a Produce cycle there instead.
                    if (recipe is { Style: WorkStyle.Hunt }) StartWork(id, ref s, WorkTicks(home), SettlerTask.Produce);
                    else
                    {
                        // Other homes store the good, count it as produced, report the change and
                        // refresh their supplier entry before the worker rests.
                        home.AddOutput(dropped);
                        AddProduced(home, dropped);
                        MarkChanged(home);
                        UpdateSupplier(home);
                        // The recipe is looked up again after the output, produced count and
                        // supplier updates. Only gathering of wood is followed by
                        // assembling for 56 ticks.
                        if (ProductionRules.For(home.Type) is { Style: WorkStyle.Gather, Resource: Resource.Tree })
                            StartWork(id, ref s, 56, SettlerTask.Rest);
                        else BecomeIdle(id, ref s, rest: true);
                    }

                    break;
                }
            case SettlerTask.ToHome:
                // A trader coming home is taken out of the caravan position index, if it is in it.
                if (s.Kind == SettlerKind.Trader) _caravansAt[s.Player].RemoveIfPresent(id);
                BecomeIdle(id, ref s, rest: true);
                break;
            case SettlerTask.ToSite:
                BuildOrLeave(id, ref s);
                break;
            case SettlerTask.ToDig:
                StartWork(id, ref s, Rules.DigTicks, SettlerTask.Dig);
                break;
            case SettlerTask.ToOwnLand:
                BecomeIdleCarrier(id, ref s);
                break;
            // StepOut and MakeWay both finish through AfterStepOut.
            case SettlerTask.StepOut:
                AfterStepOut(id, ref s);
                break;
            case SettlerTask.MakeWay:
                AfterStepOut(id, ref s);
                break;
            case SettlerTask.Wander:
                // The wild settler arrived from a wander, so it is told not to wander again
                // straight away.
                LiveWild(id, ref s, wander: false);
                break;
            case SettlerTask.ToHunt:
                ArriveToHunt(id, ref s);
                break;
            case SettlerTask.ToKill:
                TakeKill(id, ref s, _buildings[s.Home]);
                break;
            case SettlerTask.ToScout:
                if (s.Spying)
                    StartWork(id, ref s, Rules.OutpostWatchTicks, SettlerTask.Outpost);
                else
                    StartWork(id, ref s, Rules.ScoutLookTicks, SettlerTask.ScoutLook);
                break;
            case SettlerTask.ToTrade:
                ArriveToTrade(id, ref s);
                break;
            case SettlerTask.TradeHome:
                ArriveTradeHome(id, ref s);
                break;
            case SettlerTask.ScoutHome:
                ScoutDone(id, ref s);
                break;
            case SettlerTask.ToBarracks:
                Enlist(id, ref s);
                break;
            case SettlerTask.ToDock:
                Crew(id, ref s);
                break;
            case SettlerTask.ToLoad:
                Load(id, ref s);
                break;
            case SettlerTask.Ship:
                Deliver(id, ref s);
                break;
            case SettlerTask.ToFerry:
                Board(id, ref s);
                break;
            case SettlerTask.ToCast:
                Cast(id, ref s);
                break;
            case SettlerTask.Sail:
                // A finished voyage leaves the boat idle with WakeTick at int.MaxValue, so tick
                // time alone never wakes it.
                s.State = SettlerState.Idle;
                s.Task = SettlerTask.None;
                s.WakeTick = int.MaxValue;
                break;
            case SettlerTask.ToPosition:
                // Boats and guards stand down where they are; everyone else
                // becomes a field soldier.
                switch (s.Kind)
                {
                    // These kinds stop with WakeTick at int.MaxValue; they wake only when
                    // something else changes it.
                    case SettlerKind.Warship or SettlerKind.CaravanSwordsman or SettlerKind.CaravanArcher:
                        s.State = SettlerState.Idle;
                        s.Task = SettlerTask.None;
                        s.WakeTick = int.MaxValue;
                        break;
                    default:
                        BecomeFieldSoldier(id, ref s);
                        break;
                }

                break;
            case SettlerTask.ToFight:
            case SettlerTask.ToAssault:
                // The state is set to Idle before LookForFight while the task is left as it was.
                s.State = SettlerState.Idle;
                LookForFight(id, ref s);
                break;
            case SettlerTask.ToGarrison:
                {
                    var fort = _buildings[s.Destination];
                    // The incoming count is released before the checks, so it is given back
                    // whether the soldier enters or not.
                    NoLongerIncoming(fort, in s);
                    // The fort may have been removed, be under demolition, have changed owner or
                    // be full since the walk began; then the soldier becomes a free soldier.
                    if (fort.Removed || fort.Demolishing || fort.Player != s.Player ||
                        !HasRoom(fort, s.Kind, true))
                        BecomeFreeSoldier(id, ref s);
                    else EnterGarrison(id, ref s, fort);
                    break;
                }
            case SettlerTask.ToSurvey:
                StartWork(id, ref s, Rules.SurveyTicks, SettlerTask.Survey);
                break;
            case SettlerTask.ToTool:
                {
                    var toolSource = _buildings[s.Source];
                    // The tool leaves the source before the pickup; Source is cleared, and
                    // RemoveIfEmptyPile runs after the handover.
                    toolSource.HandOver(s.JobGood);
                    MarkChanged(toolSource);
                    UpdateSupplier(toolSource);
                    PickUp(id, ref s, s.JobGood);
                    s.Source = -1;
                    RemoveIfEmptyPile(toolSource);
                    // If no walk home starts, BecomeIdle drops the tool, since Carrying now holds
                    // it.
                    if (!TryStartWalk(id, ref s, _buildings[s.Home].Tile, SettlerTask.ToHome))
                        BecomeIdle(id, ref s);
                    break;
                }
            case SettlerTask.ToPickup:
                {
                    var source = _buildings[s.Source];
                    source.HandOver(s.JobGood);
                    MarkChanged(source);
                    PickUp(id, ref s, s.JobGood);
                    // A carried good with no path to the destination's drop tile undoes the
                    // pickup: it is dropped, returned to the source, and either the export or the
                    // destination's incoming entry is cancelled.
                    if (!TryStartWalk(id, ref s, _buildings[s.Destination].Drop,
                            SettlerTask.ToDropoff))
                    {
                        Drop(id, ref s);
                        source.TakeBack(s.JobGood);
                        UpdateSupplier(source);
                        if (s.ExportTo != -1) CancelExport(ref s);
                        else _buildings[s.Destination].RemoveIncoming(s.JobGood);
                        BecomeIdleCarrier(id, ref s);
                    }

                    // Runs after both branches, so a pile that took its good back is checked with
                    // that good in it.
                    RemoveIfEmptyPile(source);
                    break;
                }
            case SettlerTask.ToDropoff:
                // Export goods go to shipping instead of into the destination building.
                if (s.ExportTo != -1)
                {
                    DropForShipping(id, ref s);
                    break;
                }

                var carryingTo = _buildings[s.Destination];
                Drop(id, ref s);
                // The incoming entry is cleared before the good is counted as input.
                carryingTo.RemoveIncoming(s.JobGood);
                carryingTo.AddInput(s.JobGood);
                MarkChanged(carryingTo);
                UpdateSupplier(carryingTo);
                BecomeIdleCarrier(id, ref s);
                break;
            default:
                throw new InvalidOperationException(
                    $"Settler {id} arrived with unexpected task {s.Task}.");
        }
    }

    /// <summary>
    /// False means nothing was started and Task is untouched. True means either a walk began or
    /// Arrive already ran, so a caller that needs a real walk must also check that State is
    /// Walking.
    /// </summary>
    private bool TryStartWalk(int id, ref Settler s, HexCoord goal, SettlerTask task, int stopWithin = 0)
    {
        // A settler held until a later tick cannot start any walk or sail.
        if (s.HeldUntil > Tick) return false;
        if (Boats.IsBoat(s.Kind)) return TryStartSail(id, ref s, goal, task);

        // A blocked goal is reached through the nearest free tile beside it.
        bool found;
        if (_obstacles.IsBlocked(goal))
        {
            var from = s.Tile;
            var stands = _obstacles.WaysOut(goal);
            if (stands.Count == 0) return false;
            // Of the free tiles beside a blocked goal, the one nearest the walker wins, with ties
            // broken by lower Y and then lower X. For example, (4,2) and (5,2) at equal distance
            // give (4,2).
            goal = stands.MinBy(t => (HexCoord.Distance(from, t), t.Y, t.X));
        }

        Stats.PathRequests++;
        // The path is written into s.Path; carriers may be confined to their own territory, and
        // the first search ignores levelling.
        found = _pathfinder.TryFindPath(s.Tile, goal, s.Path, ConfinedTo(in s), false);
        Stats.TilesExpanded += _pathfinder.LastExpanded;

        // While land is being levelled, a failed search is tried again with
        // the levelling taken into account.
        if (!found && _levelling > 0)
        {
            // This retry's expansions also go into TilesExpanded, but AddSearch below only sees
            // the last search's count.
            found = _pathfinder.TryFindPath(s.Tile, goal, s.Path, ConfinedTo(in s), true);
            Stats.TilesExpanded += _pathfinder.LastExpanded;
        }

        Stats.AddSearch(task, _pathfinder.LastExpanded);

        if (!found)
        {
            Stats.PathFailures++;
            return false;
        }

        // Steps are counted before any trimming, so they are the full path length.
        Stats.AddSteps(task, s.Path.Count);

        // Walk only partway: the path is cut where it first comes within
        // stopWithin of the goal. Path is the walker's own buffer, trimmed in place.
        if (stopWithin > 0)
        {
            var at = s.Tile;
            // The loop runs to Count inclusive so the path's end tile is tested too. A 5-step path
            // with stopWithin 2 that first comes within distance 2 after step 3 is cut to 3 steps;
            // a start already within reach empties the path.
            for (var i = 0; i <= s.Path.Count; i++)
            {
                if (HexCoord.Distance(at, goal) <= stopWithin)
                {
                    s.Path.RemoveRange(i, s.Path.Count - i);
                    break;
                }

                // at follows the path one tile behind i, so at index i it is the tile reached
                // after i steps.
                if (i < s.Path.Count) at = at.Neighbor(s.Path[i]);
            }
        }

        // A fight walk that needs no steps is refused rather than arriving, and Task stays as it
        // was.
        if (s.Path.Count == 0 && task == SettlerTask.ToFight) return false;

        // Task is set before the immediate Arrive because Arrive dispatches on it.
        s.Task = task;
        if (s.Path.Count == 0)
        {
            // Already there.
            Arrive(id, ref s);
            return true;
        }

        // Pace is a flag set: Swift and Brisk can both be ORed onto Normal. Wild animals always
        // get plain Normal pace.
        s.Pace = Wildlife.IsWild(s.Kind)
            ? Settlings.Shared.Grid.WalkPace.Normal
            : (s.Kind == SettlerKind.HorseArcher || InSwift(s.Player, s.Tile)
                  ? Settlings.Shared.Grid.WalkPace.Swift : Settlings.Shared.Grid.WalkPace.Normal)
              | (_edges[s.Player] && MilitaryRules.IsSoldier(s.Kind)
                  ? Settlings.Shared.Grid.WalkPace.Brisk : Settlings.Shared.Grid.WalkPace.Normal);
        // Only reached with at least one step, which BeginWalk relies on for Path[0] and
        // StepCosts[0].
        BeginWalk(id, ref s, task);
        return true;
    }

    /// <summary>
    /// Finds a way across water to the goal for a boat and starts the voyage.
    /// </summary>
    private bool TryStartSail(int id, ref Settler s, HexCoord goal, SettlerTask task)
    {
        // Boats get no blocked-goal detour, no partial stop, no levelling retry and no per-task
        // stats; the sail is searched against _water.
        Stats.PathRequests++;
        var found = _pathfinder.TrySail(s.Tile, goal, s.Path, _water);
        Stats.TilesExpanded += _pathfinder.LastExpanded;
        if (!found)
        {
            Stats.PathFailures++;
            return false;
        }

        s.Task = task;
        if (s.Path.Count == 0)
        {
            Arrive(id, ref s);
            return true;
        }

        s.Pace = Settlings.Shared.Grid.WalkPace.Normal;
        BeginWalk(id, ref s, task);
        return true;
    }

    /// <summary>
    /// Order matters: WalkFrom is fixed here, and every stop later releases the hold with the same
    /// WalkFrom and Path, so both must stay in step with the +1 below.
    /// </summary>
    private void BeginWalk(int id, ref Settler s, SettlerTask task)
    {
        s.State = SettlerState.Walking;
        s.PathStep = 0;
        s.WalkFrom = s.Tile;
        StepRound(id, ref s, recompute: false);
        if (WalksRound(s.Kind))
            _walkerAt[_map.IndexOf(s.Tile.Neighbor(s.Path[0]))] = id + 1;
        HoldPath(s.WalkFrom, s.Path, 1);
        // No per-step allocation: the walker's own buffer, resized in place.
        System.Runtime.InteropServices.CollectionsMarshal.SetCount(s.StepCosts, s.Path.Count);
        Settlings.Shared.Grid.WalkTiming.StepCosts(_map, s.Tile,
            System.Runtime.InteropServices.CollectionsMarshal.AsSpan(s.Path), s.Pace,
            System.Runtime.InteropServices.CollectionsMarshal.AsSpan(s.StepCosts),
            Boats.MoverOf(s.Kind));
        s.WakeTick = Tick + s.StepCosts[0];
        // The event points at this path by start and length in _eventPaths; PathStart is read
        // before the path is appended.
        _events.Add(new WorldEvent
        {
            Kind = WorldEventKind.Walk,
            Entity = id,
            Tile = s.Tile,
            Task = task,
            PathStart = _eventPaths.Count,
            PathLength = s.Path.Count,
            Pace = s.Pace
        });
        _eventPaths.AddRange(s.Path);
    }

    /// <summary>
    /// Called each time a walking settler wakes, and moves it one tile along the path.
    /// </summary>
    private void StepAlongPath(int id, ref Settler s)
    {
        var left = s.Tile;
        s.Tile = left.Neighbor(s.Path[s.PathStep]);
        s.PathStep++;

        // A carrier with a load pushes others aside as he steps.
        if (s.Carrying.HasValue && s.Kind == SettlerKind.Carrier)
            PushAside(id, in s);

        if (!Wildlife.IsWild(s.Kind) && !Boats.IsBoat(s.Kind))
            WearIn(_map.IndexOf(s.Tile));
        // Soldiers and traders are moved in their position index only if already listed there;
        // boats are moved always.
        if (MilitaryRules.Fights(s.Kind) && _soldiersAt[s.Player].Contains(id))
            _soldiersAt[s.Player].Move(id, s.Tile);
        else if (s.Kind == SettlerKind.Trader && _caravansAt[s.Player].Contains(id))
            _caravansAt[s.Player].Move(id, s.Tile);
        else if (Boats.IsBoat(s.Kind))
            _boatsAt[s.Player].Move(id, s.Tile);

        var (sectorX, sectorY) = Sectors.Of(left);
        var (nowX, nowY) = Sectors.Of(s.Tile);
        // A SectorCrossed event, with the tile left, fires only when the step crosses a sector
        // boundary.
        if (sectorX != nowX || sectorY != nowY)
            _events.Add(new WorldEvent
            {
                Kind = WorldEventKind.SectorCrossed, Entity = id, Tile = s.Tile,
                PreviousTile = left
            });

        // A caught scout is killed at once, and no other handling of this step runs.
        if (s.Kind == SettlerKind.Scout && Caught(in s))
        {
            // The kill ends this step; none of the hold, halt or arrival handling below runs.
            Kill(id, ref s);
            return;
        }

        // A halted caravan stops mid-way.
        if (s.Kind == SettlerKind.Trader && s.Halted && s.PathStep < s.Path.Count)
        {
            HoldPath(s.WalkFrom, s.Path, -1);
            // A Walk event without a path length reports the stop where the caravan stands; the
            // task is kept in HaltedTask and it wakes 14 ticks later.
            _events.Add(new WorldEvent
            {
                Kind = WorldEventKind.Walk, Entity = id, Tile = s.Tile,
                Task = s.Task, PathStart = _eventPaths.Count
            });
            s.HaltedTask = s.Task;
            s.State = SettlerState.Idle;
            s.Task = SettlerTask.None;
            s.WakeTick = Tick + 14;
            return;
        }

        // A caravan foe within reach is answered on the way.
        if (s.Task == SettlerTask.ToFight && s.Foe >= 0 && _settlers[s.Foe].Kind == SettlerKind.Trader &&
            !(HexCoord.Distance(s.Tile, _settlers[s.Foe].Tile) > MilitaryRules.Reach(s.Kind)))
            s.Answering = true;

        if (s.Halting)
        {
            // Halting is cleared on every step; the stop happens only with steps left and no
            // pending walk, and the flag is otherwise dropped.
            s.Halting = false;
            if (s.PathStep < s.Path.Count && !s.HasPendingWalk)
            {
                HoldPath(s.WalkFrom, s.Path, -1);
                _events.Add(new WorldEvent
                {
                    Kind = WorldEventKind.Walk, Entity = id, Tile = s.Tile,
                    Task = s.Task, PathStart = _eventPaths.Count
                });
                s.State = SettlerState.Idle;
                s.Task = SettlerTask.None;
                s.WakeTick = int.MaxValue;
                return;
            }
        }

        // A hold or an answer outranks the next leg of the way.
        if ((s.HeldUntil > Tick || s.Answering) && s.PathStep < s.Path.Count)
        {
            // Resume remembers that the interrupted walk was to a position.
            s.Resume = s.Task == SettlerTask.ToPosition;
            s.Answering = false;
            s.HasPendingWalk = false;
            HoldPath(s.WalkFrom, s.Path, -1);
            _events.Add(new WorldEvent
            {
                Kind = WorldEventKind.Walk, Entity = id, Tile = s.Tile,
                Task = s.Task, PathStart = _eventPaths.Count
            });
            // A soldier cut off on the way to a garrison gives up his place there.
            if (s.Task == SettlerTask.ToGarrison && s.Destination >= 0)
            {
                NoLongerIncoming(_buildings[s.Destination], in s);
                s.Destination = -1;
            }

            if (MilitaryRules.IsGuard(s.Kind)) GuardStand(id, ref s);
            else if (s.Field || s.Assault >= 0) BecomeFieldSoldier(id, ref s);
            else BecomeFreeSoldier(id, ref s);

            // Set after the role change so it overrides any wake that change chose: the hold's
            // end, or else the next tick.
            s.WakeTick = s.HeldUntil > Tick ? s.HeldUntil : Tick + 1;
        }
        // Start the pending walk from here; if none starts, report the stop.
        else if (s.HasPendingWalk)
        {
            // The old path's hold is released and the state set to Idle before the new walk is
            // tried.
            s.HasPendingWalk = false;
            HoldPath(s.WalkFrom, s.Path, -1);
            s.State = SettlerState.Idle;
            // Events from here on are checked so that a Walk event sent during the new attempt,
            // including one from an immediate arrival, suppresses the stop report.
            int walkFrom = _events.Count;
            if (!(TryStartWalk(id, ref s, s.PendingGoal, s.PendingTask)
                  && s.State == SettlerState.Walking) && !WalkSentSince(walkFrom, id))
            {
                _events.Add(new WorldEvent
                {
                    Kind = WorldEventKind.Walk, Entity = id, Tile = s.Tile,
                    Task = s.PendingTask, PathStart = _eventPaths.Count
                });
                if (MilitaryRules.IsGuard(s.Kind)) GuardStand(id, ref s);
                else if (MilitaryRules.IsSoldier(s.Kind)) BecomeFieldSoldier(id, ref s);
                else
                {
                    // Non-soldiers whose pending walk did not start are treated as having arrived
                    // for the pending task where they stand.
                    s.Task = s.PendingTask;
                    Arrive(id, ref s);
                }
            }
        }
        else if (s.PathStep < s.Path.Count)
        {
            // Something in the way of the next tile: if a way round can be
            // found, the walk continues on the new path.
            if (InTheWay(_map.IndexOf(s.Tile.Neighbor(s.Path[s.PathStep])), id) >= 0)
            {
                // The number of steps taken is read before StepRound runs, and that many steps are
                // cut from the front of the path.
                var reached = s.PathStep;
                if (StepRound(id, ref s, recompute: true))
                {
                    s.Path.RemoveRange(0, reached);
                    BeginWalk(id, ref s, s.Task);
                    return;
                }
            }

            // The next tile is claimed and the wake set from that step's cost.
            if (WalksRound(s.Kind))
                _walkerAt[_map.IndexOf(s.Tile.Neighbor(s.Path[s.PathStep]))] = id + 1;
            s.WakeTick = Tick + s.StepCosts[s.PathStep];
        }
        else
        {
            // Path finished: the hold is released and the state set to Idle before Arrive
            // dispatches.
            HoldPath(s.WalkFrom, s.Path, -1);
            s.State = SettlerState.Idle;
            Arrive(id, ref s);
        }
    }

    /// <summary>
    /// The settler is busy until Tick + ticks; the Work event carries the duration for observers.
    /// </summary>
    private void StartWork(int id, ref Settler s, int ticks, SettlerTask task)
    {
        s.State = SettlerState.Working;
        s.Task = task;
        s.WakeTick = Tick + ticks;
        _events.Add(new WorldEvent
        {
            Kind = WorldEventKind.Work,
            Entity = id,
            Tile = s.Tile,
            Task = task,
            Duration = ticks
        });
    }

    /// <summary>
    /// Any carried good is dropped first; a rest wakes after WorkerRestTicks, otherwise on the next
    /// tick.
    /// </summary>
    private void BecomeIdle(int id, ref Settler s, bool rest = false)
    {
        if (s.Carrying.HasValue) Drop(id, ref s);
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        s.WakeTick = Tick + (rest ? Rules.WorkerRestTicks : 1);
    }

    /// <summary>
    /// Job links are cleared first. A carrier outside his own territory who gets a real walk home
    /// leaves BeginWalk's wake in place; otherwise he joins the idle index at his tile and wakes
    /// next tick.
    /// </summary>
    private void BecomeIdleCarrier(int id, ref Settler s)
    {
        s.ExportTo = -1;
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        s.Source = -1;
        s.Destination = -1;
        s.WakeTick = int.MaxValue;
        // Standing outside his own territory, he walks home first, if there
        // is a walk to be had.
        if (_territory != null && _territory.OwnerOf(s.Tile) != s.Player && TryWalkHome(id, ref s)) return;
        _idleCarriers[s.Player].Add(id, s.Tile);
        s.WakeTick = Tick + 1;
    }

    /// <summary>
    /// The player a carrier's pathfinding is confined to, when territories are
    /// in play; -1 for everyone else.
    /// </summary>
    private int ConfinedTo(in Settler s) =>
        _territory != null && s.Kind == SettlerKind.Carrier ? s.Player : -1;
    /// <summary>
    /// The reachability map carriers route through: the land regions when
    /// there are any, else the plain regions.
    /// </summary>
    private IRegionMap CarrierRegions => (IRegionMap?)_land ?? _regions;
    /// <summary>
    /// Walks a stray carrier home: the nearest of his own tiles (rings,
    /// smallest first) that are on land and connected to where he stands.
    /// False when no walk is available.
    /// </summary>
    private bool TryWalkHome(int id, ref Settler s)
    {
        // Rings grow from 1 to 96; each ring scans the square of offsets and keeps only tiles at
        // exactly distance r. The first tile that passes all tests decides the result, and no
        // other tile is tried if its walk fails.
        for (var r = 1; r <= 96; r++)
            for (var dy = -r; dy <= r; dy++)
                for (var dx = -r; dx <= r; dx++)
                {
                    var tile = s.Tile + new HexCoord(dx, dy);
                    if (HexCoord.Distance(s.Tile, tile) != r) continue;
                    // A land region of 0 counts as water; connection is then checked in _regions.
                    if (_land.RegionOf(tile) == 0) continue;
                    if (_territory.OwnerOf(tile) != s.Player || !_regions.Connected(s.Tile, tile)) continue;
                    return TryStartWalk(id, ref s, tile, SettlerTask.ToOwnLand) &&
                           s.State == SettlerState.Walking;
                }

        return false;
    }
    /// <summary>
    /// Sends every idle carrier who stands outside his own territory home.
    /// </summary>
    private void BringCarriersHome()
    {
        // _territory is used without a null check, so territories must be in play. Each idle
        // carrier off his own land is taken out of the idle index first, since BecomeIdleCarrier
        // adds him back if he cannot walk.
        _landChanged = false;
        for (var id = 0; id < _settlerCount; id++)
        {
            ref var s = ref _settlers[id];
            if (s.Kind != SettlerKind.Carrier || s.State != SettlerState.Idle ||
                _territory.OwnerOf(s.Tile) == s.Player || !_idleCarriers[s.Player].Contains(id)) continue;
            _idleCarriers[s.Player].Remove(id);
            BecomeIdleCarrier(id, ref s);
        }
    }

    private void PickUp(int id, ref Settler s, Good good)
    {
        // Overwrites Carrying without checking for a load already held.
        s.Carrying = good;
        _events.Add(new WorldEvent { Kind = WorldEventKind.PickUp, Entity = id, Tile = s.Tile, Good = good });
    }

    private void Drop(int id, ref Settler s)
    {
        // Dropping with empty hands throws; Pack is reset together with the good.
        if (s.Carrying is not { } dropped)
            throw new InvalidOperationException($"Settler {id} has nothing to drop.");

        s.Carrying = null;
        s.Pack = 0;
        _events.Add(new WorldEvent { Kind = WorldEventKind.Drop, Entity = id, Tile = s.Tile, Good = dropped });
    }

    private void MarkChanged(Building building)
    {
        // At most one BuildingChanged event per building per tick; later calls in the same tick
        // return early.
        if (building.ChangedTick == Tick) return;
        building.ChangedTick = Tick;
        _events.Add(new WorldEvent
        {
            Kind = WorldEventKind.BuildingChanged,
            Entity = building.Id,
            Tile = building.Tile
        });
    }

    /// <summary>Reports what rock a tile now holds, with its size and the
    /// amount it started with.</summary>
    private void EmitRockChanged(HexCoord tile, int stone)
    {
        // Size and initial amount are read from the per-tile arrays at the tile's index.
        var index = _map.IndexOf(tile);
        _events.Add(new WorldEvent
        {
            Kind = WorldEventKind.RockChanged, Entity = -1, Tile = tile,
            Amount = stone, Rock = _rockSize[index], Initial = _rockInitial[index],
        });
    }

    /// <summary>Reports a planted tree and the tick it matures.</summary>
    private void EmitTreePlanted(HexCoord tile, int matureTick) =>
        _events.Add(new WorldEvent
        {
            Kind = WorldEventKind.TreePlanted, Entity = -1, Tile = tile,
            MatureTick = matureTick,
        });

    /// <summary>
    /// Starts one cycle of a building's recipe, or says why it can't.
    /// </summary>
    private WorkProblem TryStartCycle(int id, ref Settler s, Building home, Recipe recipe)
    {
        // Full means OutputStock has reached OutputPileCapacity.
        var makingFull = home.OutputStock >= Rules.OutputPileCapacity;

        switch (recipe.Style)
        {
            case WorkStyle.Gather:
                return makingFull ? WorkProblem.OutputFull : TryGoGather(id, ref s, home, recipe) ? WorkProblem.None : WorkProblem.NothingInReach;
            case WorkStyle.Plant:
                // Planting is tried even when the output pile is full.
                return TryGoPlant(id, ref s, home, recipe) ? WorkProblem.None : WorkProblem.NothingInReach;
            case WorkStyle.Hunt:
                return makingFull ? WorkProblem.OutputFull : TryGoHunt(id, ref s, home) ? WorkProblem.None : WorkProblem.NothingInReach;
            case WorkStyle.Farm:
                // Farms harvest first if there is room, then plant; OutputFull is reported only
                // when neither can start.
                if (!makingFull && TryGoGather(id, ref s, home, recipe)) return WorkProblem.None;
                if (TryGoPlant(id, ref s, home, recipe)) return WorkProblem.None;
                return makingFull ? WorkProblem.OutputFull : WorkProblem.NothingInReach;
            case WorkStyle.Mine:
                if (makingFull) return WorkProblem.OutputFull;
                if (!HasSource(recipe.Resource, home.Tile, recipe.Radius)) return WorkProblem.NothingInReach;
                // Food is needed only when MineAttempts is 0; each started cycle lowers the count
                // by one, whether or not food was eaten this time.
                if (home.MineAttempts == 0 && !Eat(home, recipe)) return WorkProblem.NoFood;
                home.MineAttempts--;
                StartWork(id, ref s, WorkTicks(home), SettlerTask.Produce);
                return WorkProblem.None;
            case WorkStyle.Draw:
                if (makingFull) return WorkProblem.OutputFull;
                if (!HasSource(recipe.Resource, home.Tile, recipe.Radius)) return WorkProblem.NothingInReach;
                StartWork(id, ref s, WorkTicks(home), SettlerTask.Produce);
                return WorkProblem.None;
            case WorkStyle.Workshop:
                if (makingFull) return WorkProblem.OutputFull;
                Good? ordered;
                // A building with an order slot that has no orders and no auto orders stops here
                // before any input check.
                if (OrderSlot(home.Player, home.Type) is { } slot &&
                    _orders[slot].Count == 0 && !_ordersAuto[slot]) return WorkProblem.NoOrders;

                ordered = null;
                if (recipe.Output == null && recipe.Mana == 0)
                {
                    // The order is only peeked at (take: false), so it is not used up if inputs
                    // turn out to be missing.
                    ordered = NextOrder(home, take: false);
                    if (ordered == null) return WorkProblem.NoOrders;   // nothing to make
                }

                // The set to draw from: the recipe's own wants, or what the
                // ordered good needs.
                var wants = recipe.InputsFor(ordered);
                // Every want is checked before any input is taken. Needing two of one good and one
                // of another with only the two present gives MissingInputs and leaves the stock
                // untouched.
                for (var k = 0; k < wants.Count; k++)
                    if (home.Input(wants[k].Good) < wants[k].Count) return WorkProblem.MissingInputs;

                if (ordered is { } good)
                {
                    // The order is consumed and set as what is being made only after the inputs
                    // pass.
                    NextOrder(home, take: true);
                    home.Making = good;
                }

                // One input is removed per unit wanted, for each want.
                for (var k = 0; k < wants.Count; k++)
                    for (var i = 0; i < wants[k].Count; i++) home.TakeInput(wants[k].Good);

                MarkChanged(home);
                StartWork(id, ref s, WorkTicks(home), SettlerTask.Produce);
                return WorkProblem.None;
            default:
                throw new InvalidOperationException(
                    $"No behaviour for work style {recipe.Style}.");
        }
    }

    private bool TryGoGather(int id, ref Settler s, Building home, Recipe recipe)
    {
        if (!TryFindResource(recipe.Resource, home, out var target)) return false;

        // Fish is worked from a shore tile in the home's region, and Shore must find one; the fish
        // tile itself stays the claimed target.
        var goal = recipe.Resource == Resource.Fish
            ? Shore(target, _regions.RegionOf(home.Tile))!.Value
            : target;
        return TryWalkToClaimedTile(id, ref s, target, goal, SettlerTask.ToResource);
    }

    private bool TryGoPlant(int id, ref Settler s, Building home, Recipe recipe)
    {
        return TryFindPlantSite(recipe.Resource, home, out var site) &&
               TryWalkToClaimedTile(id, ref s, site, site, SettlerTask.ToPlantSite);
    }

    /// <summary>
    /// Reserves a work tile and paths to where the worker stands; the
    /// reservation is released again if no walk can be started.
    /// </summary>
    private bool TryWalkToClaimedTile(int id, ref Settler s, HexCoord claimed, HexCoord standOn, SettlerTask task)
    {
        // The work tile is reserved and set as Target before the walk is tried, and the
        // reservation is released if no walk starts.
        _reserved[_map.IndexOf(claimed)] = true;
        s.Target = claimed;
        if (TryStartWalk(id, ref s, standOn, task)) return true;
        _reserved[_map.IndexOf(claimed)] = false;
        return false;
    }
}
