/*
 * Runs trade posts, the traders who carry goods between players under agreements, the guards who
 * escort them, and warship ammunition loaded at docks. PreparePost decides how much of each good a
 * post holds back as input, using the agreement due next and, with a storehouse, a fuller plan.
 * Trade then sends a loaded trader with its guards toward the receiver's nearest reachable post.
 * There the trader unloads, or for a swap waits for the return goods and carries them home. While
 * a trader is away, the return goods it expects are counted on the destination post, and every
 * step that cancels the trip removes them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim.Pathfinding;

namespace Settlings.Sim;

public sealed partial class World
{
    /// <summary>
    /// Setting NeedsWorker before adding to _unstaffed keeps the post from entering that list twice
    /// when several expansions arrive while it is short of staff.
    /// </summary>
    private void Expand(Building post, BuildingType type)
    {
        post.Expansions |= BuildingRules.ExpansionFlag(type);
        MarkChanged(post);
        if (WorkersOf(post) < WorkersWanted(post) && !post.NeedsWorker)
        {
            post.NeedsWorker = true;
            _unstaffed.Add(post);
        }
    }

    /// <summary>
    /// Worker below zero means no main worker. For example, Worker 5 with two extra ids counts as
    /// 3.
    /// </summary>
    private static int WorkersOf(Building b) => (b.Worker < 0 ? 0 : 1) + b.ExtraWorkerIds.Count;
    /// <summary>
    /// Only trade posts want more than one worker, and their number grows with the expansions
    /// bought.
    /// </summary>
    private static int WorkersWanted(Building b) => b.Type == BuildingType.TradePost ? TradeRules.Traders(b.Expansions) : 1;

    /// <summary>
    /// Open means finished and neither being demolished nor removed; only such posts send or
    /// receive trade.
    /// </summary>
    private static bool IsOpenPost(Building b) => b.Type == BuildingType.TradePost && !b.IsSite && !b.Demolishing && !b.Removed;

    /// <summary>
    /// The first open post in _consumers order is the one that works the player's agreement queue,
    /// so it is the only post in NextAgreement, PlanStorehouse and Trade that ever sends.
    /// </summary>
    private Building ServingPost(int player)
    {
        foreach (var b in _consumers)
            if (b.Player == player && IsOpenPost(b)) return b;
        return null;
    }

    /// <summary>
    /// Picks the nearest open post of the given player that shares a connected region with from.
    /// The strict comparison keeps the earlier post on a tie, and null is returned when none is
    /// reachable.
    /// </summary>
    private Building PartnerPost(HexCoord from, int player)
    {
        Building best = null;
        int bestDistance = int.MaxValue;
        foreach (var b in _consumers)
        {
            if (b.Player != player || !IsOpenPost(b) || !_regions.Connected(from, b.Tile)) continue;
            int distance = HexCoord.Distance(from, b.Tile);
            if (distance < bestDistance)
            {
                best = b;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Chooses the agreement with the smallest NextTick among those this player gives that are not
    /// open and can be loaded now. Ties keep the one earlier in _agreements.
    /// </summary>
    private Agreement NextAgreement(Building post)
    {
        if (ServingPost(post.Player) != post) return null; // only the post in demand works the day's queue
        Agreement next = null;
        foreach (var a in _agreements)
            if (a.Giver == post.Player && !a.Open && (next == null || a.NextTick < next.NextTick) && MayLoad(post, a, 0)) next = a;
        return next;
    }

    /// <summary>
    /// Counts the post's input, incoming and available stock of the good, less what is already kept
    /// for other deals. The deal is loadable if that covers Amount alone, or together with the
    /// player's storage stock above KeepAbove, and only if a partner post exists. Example: on hand
    /// 3, Amount 5, stock 10, KeepAbove 6 gives 3+10-6=7, which is enough.
    /// </summary>
    private bool MayLoad(Building post, Agreement a, int kept)
    {
        int onHand = post.Input(a.Good) + post.Incoming(a.Good) + post.Available(a.Good) - kept;
        return (onHand >= a.Amount || onHand + StockOf(a.Giver, a.Good) - a.KeepAbove >= a.Amount)
            && PartnerPost(post.Tile, a.Receiver) != null;
    }

    /// <summary>
    /// Rebuilds post.Keep from scratch, and promised tracks the total against StorehouseCapacity.
    /// Each good starts at its expected return goods. The serving post then adds outgoing deals in
    /// due order, and any post adds the return goods of swaps for which it is the giver's partner.
    /// </summary>
    private void PlanStorehouse(Building post)
    {
        var keep = post.Keep;
        int promised = 0;
        // Assigns each Keep slot and adds it to the running total in one step.
        for (int i = 0; i < keep.Length; i++) promised += keep[i] = post.Expected((Good)(byte)i);
        if (ServingPost(post.Player) == post)
        {
            // _byDue is a reused scratch list, so it is cleared before refilling.
            _byDue.Clear();
            foreach (var a in _agreements) if (a.Giver == post.Player && !a.Open) _byDue.Add(a);
            // Ties on NextTick fall back to Id so the reservation order does not depend on list
            // order.
            _byDue.Sort((x, y) => x.NextTick != y.NextTick ? x.NextTick.CompareTo(y.NextTick) : x.Id.CompareTo(y.Id));
            // As many pallets as the team might carry: serving a second call off the same haul is what a second wagon is for.
            for (int team = 0; team < TradeRules.Traders(post.Expansions); team++)
                foreach (var a in _byDue)
                    if (promised + a.Amount <= TradeRules.StorehouseCapacity && MayLoad(post, a, keep[(int)a.Good]))
                    {
                        // MayLoad got the amount already kept for this good, so a second pass
                        // needs stock beyond the first reservation. Example: with 2 traders,
                        // Amount 4 and capacity 10, the deal reserves 4, then 8 if stock allows.
                        keep[(int)a.Good] += a.Amount;
                        promised += a.Amount;
                    }
        }
        // Reserves return goods only when the giver's serving post would pick this post as its
        // nearest partner, since that is where the trader will come and wait.
        foreach (var a in _agreements)
            if (a.Receiver == post.Player && a.IsSwap && !a.Open
                && ServingPost(a.Giver) is { } back && PartnerPost(back.Tile, post.Player) == post
                && promised + a.ReturnAmount <= TradeRules.StorehouseCapacity)
            {
                keep[(int)a.ReturnGood] += a.ReturnAmount;
                promised += a.ReturnAmount;
            }
    }

    private void PreparePost(Building post)
    {
        // Loading is set first because Keep reads it for posts without a storehouse. RecruitGuard
        // runs after the plan because it only takes weapons above Keep.
        post.Loading = NextAgreement(post);
        if (post.HasStorehouse) PlanStorehouse(post); // knows what is due, so it is asked first
        RecruitGuard(post);
        bool changed = false;
        // Goods move from available output into input until input plus incoming reaches Keep, then
        // surplus input goes back to output. Example: keep 5, input 2, incoming 1, available 4
        // moves two units, leaving input 4.
        for (int g = 0; g < Rules.GoodCount; g++)
        {
            var good = (Good)(byte)g;
            int keep = Keep(post, good);
            while (post.Input(good) + post.Incoming(good) < keep && post.Available(good) > 0)
            {
                post.TakeOutput(good);
                post.AddInput(good);
                changed = true;
            }
            // This check counts input only, so incoming goods never push stock back out.
            while (post.Input(good) > keep)
            {
                post.TakeInput(good);
                post.AddOutput(good);
                changed = true;
            }
        }
        if (changed)
        {
            // Supplier data is refreshed only when stock actually moved.
            MarkChanged(post);
            UpdateSupplier(post);
        }
    }

    private static int Keep(Building post, Good good)
    {
        // A storehouse post uses its planned array. Otherwise it keeps the current loading amount
        // for that good plus the expected return goods.
        if (post.HasStorehouse) return post.Keep[(int)good];
        var loading = post.Loading;
        return (loading != null && loading.Good == good ? loading.Amount : 0) + post.Expected(good);
    }

    private bool PostWants(Building post, Good good)
    {
        // Besides its own keep, a post also asks for swords and bows while the weapons beyond
        // those kept are fewer than the missing guards. Example: 2 missing, 1 spare sword and no
        // bows gives 1 < 2, so it wants more.
        bool kept = post.Input(good) + post.Incoming(good) < Keep(post, good);
        return kept
            || (good is Good.Sword or Good.Bow && GuardsMissing(post) > 0
                && post.Input(Good.Sword) + post.Input(Good.Bow) + post.Incoming(Good.Sword) + post.Incoming(Good.Bow)
                - Keep(post, Good.Sword) - Keep(post, Good.Bow) < GuardsMissing(post));
    }

    /// <summary>
    /// Clamped at zero, so a post with more guards than wanted reports none missing.
    /// </summary>
    private static int GuardsMissing(Building post) => Math.Max(0, post.GuardsWanted - post.GuardIds.Count);

    /// <summary>
    /// A trader's work step at its post. It reports NoPartnerPost when nothing can be sent because
    /// some receiver has no reachable post, MissingInputs when the load is not yet in input, and
    /// otherwise sends once the deal is due. A post with a deal that is simply not due reports no
    /// problem.
    /// </summary>
    private void Trade(int id, ref Settler s, Building post)
    {
        var agreement = NextAgreement(post);
        var problem = WorkProblem.None;
        if (agreement == null)
        {
            if (ServingPost(post.Player) == post
                && _agreements.Any(a => a.Giver == post.Player && !a.Open && PartnerPost(post.Tile, a.Receiver) == null))
                problem = WorkProblem.NoPartnerPost;
        }
        else if (post.Input(agreement.Good) < agreement.Amount)
        {
            problem = WorkProblem.MissingInputs;
        }
        else if (Tick >= agreement.NextTick && PartnerPost(post.Tile, agreement.Receiver) is { } partner)
        {
            // Goods leave input before the walk starts; if the walk fails, Unload below puts the
            // pack back into input.
            for (int i = 0; i < agreement.Amount; i++) post.TakeInput(agreement.Good);
            MarkChanged(post);
            PickUp(id, ref s, agreement.Good);
            s.Pack = agreement.Amount;
            // Destination must be set before Expect below, because Expect only counts return goods
            // for the post named as Destination.
            s.Destination = partner.Id;
            s.Trade = agreement.Id;
            s.ReturnGood = agreement.ReturnGood;
            s.ReturnAmount = agreement.ReturnAmount;
            // Passing the post as setOff lets idle, unassigned guards standing at it join this
            // caravan.
            if (TraderWalk(id, ref s, partner.Tile, SettlerTask.ToTrade, post))
            {
                _caravansAt[s.Player].Add(id, s.Tile);
                Expect(partner, in s, 1);
                agreement.Sent++;
                agreement.NextTick = Tick + agreement.IntervalTicks;
                // Batches of zero means the deal never ends by count. With Batches 3 the deal ends
                // on the third send; otherwise the new schedule is announced.
                if (agreement.Batches > 0 && agreement.Sent >= agreement.Batches) EndAgreement(_agreements.IndexOf(agreement));
                else Announce(agreement);
            }
            else
            {
                Unload(id, ref s, post, true);
                problem = WorkProblem.NoPartnerPost;
            }
        }
        // The problem is written only on change, so MarkChanged is not raised every step.
        if (problem != post.Problem)
        {
            post.Problem = problem;
            MarkChanged(post);
        }
        // A trader left idle checks again after 14 ticks.
        if (s.State == SettlerState.Idle) s.WakeTick = Tick + 14;
    }

    /// <summary>
    /// Handles a trader reaching its destination post. A closed post redirects it to another open
    /// post of that player or sends it home loaded, and war also sends it home. With no return deal
    /// it unloads into output; for a swap it trades at once or waits at the door.
    /// </summary>
    private void ArriveToTrade(int id, ref Settler s)
    {
        var post = _buildings[s.Destination];
        if (!IsOpenPost(post))
        {
            // The expectation is withdrawn before rerouting, while Destination still names the old
            // post.
            Expect(post, in s, -1);
            var other = PartnerPost(s.Tile, post.Player);
            if (other != null && TraderWalk(id, ref s, other.Tile, SettlerTask.ToTrade))
            {
                // Destination is updated before Expect so the new post is the one credited.
                s.Destination = other.Id;
                Expect(other, in s, 1);
            }
            else GoHomeLoaded(id, ref s);
        }
        else if (AtWar(s.Player, post.Player))
        {
            Expect(post, in s, -1);
            GoHomeLoaded(id, ref s);
        }
        else if (s.ReturnAmount == 0)
        {
            // Delivered goods go into the receiver's output, where they are offered on rather than
            // held.
            Unload(id, ref s, post, false);
            s.Destination = -1;
            if (!TraderWalk(id, ref s, _buildings[s.Home].Tile, SettlerTask.ToHome)) BecomeIdle(id, ref s, false);
        }
        else
        {
            // If the return goods are not yet in stock, the trader waits up to DoorWaitTicks and
            // checks every 14 ticks.
            if (TrySwap(id, ref s, post)) return;
            s.WaitUntil = Tick + TradeRules.DoorWaitTicks;
            StartWork(id, ref s, TradeRules.DoorWaitTicks, SettlerTask.TradeWait);
            s.WakeTick = Tick + 14;
        }
    }

    private void WaitAtDoor(int id, ref Settler s)
    {
        var post = _buildings[s.Destination];
        // Resetting to Idle and rerunning ArriveToTrade reuses its closed-post and war branches,
        // which withdraw the expectation.
        if (!IsOpenPost(post) || AtWar(s.Player, post.Player))
        {
            s.State = SettlerState.Idle;
            ArriveToTrade(id, ref s);
            return;
        }
        if (TrySwap(id, ref s, post)) return;
        // TrySwap is tried on every wake before the deadline, so the swap happens as soon as the
        // return goods are in.
        if (Tick < s.WaitUntil)
        {
            s.WakeTick = Tick + 14;
            return;
        }
        Expect(post, in s, -1);
        int trade = s.Trade;
        // The agreement may have ended while the trader waited, hence the lookup and null check.
        var agreement = _agreements.Find(a => a.Id == trade);
        if (agreement != null)
        {
            agreement.Missed++;
            Announce(agreement);
        }
        s.State = SettlerState.Idle;
        GoHomeLoaded(id, ref s);
    }

    private bool TrySwap(int id, ref Settler s, Building post)
    {
        // The swap is all or nothing; a partial stock of return goods does not count.
        if (post.Input(s.ReturnGood) < s.ReturnAmount) return false;
        // The expectation is removed first, because GoHomeLoaded clears Destination and Expect
        // would then change nothing.
        Expect(post, in s, -1);
        for (int i = 0; i < s.ReturnAmount; i++) post.TakeInput(s.ReturnGood);
        // The outgoing pack goes into the receiver's output before the return goods are picked up
        // in its place.
        Unload(id, ref s, post, false);
        PickUp(id, ref s, s.ReturnGood);
        s.Pack = s.ReturnAmount;
        s.State = SettlerState.Idle;
        GoHomeLoaded(id, ref s);
        return true;
    }

    private void GoHomeLoaded(int id, ref Settler s)
    {
        s.Destination = -1;
        // When no path home can be started, the trader is treated as having arrived at once.
        if (!TraderWalk(id, ref s, _buildings[s.Home].Tile, SettlerTask.TradeHome)) ArriveTradeHome(id, ref s);
    }

    private static void Expect(Building post, in Settler s, int sign)
    {
        // Adds or removes the trader's return goods on the post's expected count, but only while
        // it carries a return deal aimed at that post. Otherwise it does nothing.
        if (s.ReturnAmount > 0 && s.Destination == post.Id) post.AddExpected(s.ReturnGood, sign * s.ReturnAmount);
    }

    /// <summary>
    /// Example: to = -5 refers to the beach with map index -2 - (-5) = 3.
    /// </summary>
    private void Expect(int to, Good good, int delta)
    {
        // A dock counts the goods shipped to it among its imports; a beach, encoded as minus two
        // minus its map index, counts them in the beach imports.
        if (to >= 0) _buildings[to].Imports[(byte)good] += delta;
        else _beachImports[(-2 - to, good)] = _beachImports.GetValueOrDefault((-2 - to, good)) + delta;
    }

    private void ArriveTradeHome(int id, ref Settler s)
    {
        _caravansAt[s.Player].RemoveIfPresent(id);
        // Whatever is still carried, whether returned swap goods or an unsent pack, goes into the
        // home post's input.
        if (s.Carrying.HasValue) Unload(id, ref s, _buildings[s.Home], true);
        BecomeIdle(id, ref s, true);
    }

    private void Unload(int id, ref Settler s, Building post, bool input)
    {
        // Callers must ensure something is carried, since Nullable.Value throws when it is empty.
        // Pack copies of the good are added.
        var good = s.Carrying.Value;
        for (int i = 0; i < s.Pack; i++)
            if (input) post.AddInput(good); else post.AddOutput(good);
        Drop(id, ref s);
        MarkChanged(post);
        UpdateSupplier(post);
    }

    /// <summary>
    /// Removes a lost trader: its expectation, cargo and place on the staff. The home post is
    /// flagged to hire again unless it is gone or already flagged.
    /// </summary>
    private void LoseCaravan(int id, ref Settler s)
    {
        _caravansAt[s.Player].RemoveIfPresent(id);
        // Only a trader heading to trade or waiting at the door still has return goods counted at
        // its Destination.
        if (s.Destination >= 0 && s.Task is SettlerTask.ToTrade or SettlerTask.TradeWait)
            Expect(_buildings[s.Destination], in s, -1);
        if (s.Carrying is { } good) DropLoot(s.Tile, good, s.Pack);
        s.Carrying = null;
        s.Pack = 0;
        // Escort is read while s.Home is still set, so it searches the home's guard list, and idle
        // escorts wake next tick to react.
        foreach (int guard in Escort(id))
            if (_settlers[guard].State == SettlerState.Idle) _settlers[guard].WakeTick = Tick + 1;
        var home = _buildings[s.Home];
        if (home.Worker == id) home.Worker = -1;
        else home.ExtraWorkerIds.Remove(id);
        s.Home = -1;
        if (!home.Removed && !home.Demolishing && !home.NeedsWorker)
        {
            home.NeedsWorker = true;
            _unstaffed.Add(home);
        }
    }

    /// <summary>
    /// Searches rings outward from tile, radius 0 first, for a tile in the same owner's territory
    /// where a pile may be built. It places one finished pile holding all count goods there. With
    /// no owner, no count or no spot, nothing is placed.
    /// </summary>
    internal void DropLoot(HexCoord tile, Good good, int count)
    {
        int owner = _territory?.OwnerOf(tile) ?? -1;
        if (owner < 0 || count <= 0) return;
        for (int radius = 0; radius <= TradeRules.LootReach; radius++)
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    var spot = tile + new HexCoord(dx, dy);
                    // The square loop is filtered by hex distance equal to radius, so each tile is
                    // tried only in its own ring.
                    if (HexCoord.Distance(tile, spot) != radius || !_map.Contains(spot) || _territory.OwnerOf(spot) != owner
                        || CheckBuildSite(spot, BuildingType.Pile, default(Faction), 0) != CommandOutcome.Accepted) continue;
                    var pile = AddBuilding(owner, BuildingType.Pile, spot, BuildingStage.Finished, 0);
                    for (int i = 0; i < count; i++) pile.AddInput(good);
                    UpdateSupplier(pile);
                    return;
                }
    }

    private CommandOutcome SetGuards(int player, HexCoord tile, int count)
    {
        var post = OwnBuildingAt(player, tile);
        if (post == null || post.Type != BuildingType.TradePost || post.IsSite || post.Demolishing) return CommandOutcome.NoBuilding;
        // Valid counts run from 0 to MaxGuards inclusive.
        if (count < 0 || count > TradeRules.MaxGuards) return CommandOutcome.InvalidCount;
        post.GuardsWanted = count;
        MarkChanged(post);
        // The list is copied because ReleaseGuard removes ids from GuardIds. Only idle, unassigned
        // guards at the post are released now, and the count check stops once the surplus is gone.
        foreach (int g in post.GuardIds.ToList())
            if (post.GuardIds.Count > post.GuardsWanted
                && _settlers[g].State == SettlerState.Idle && _settlers[g].Escorting < 0 && _settlers[g].Tile == post.Tile)
                ReleaseGuard(g, ref _settlers[g], post);
        return CommandOutcome.Accepted;
    }

    private void RecruitGuard(Building post)
    {
        // A guard is hired only if a spare sword or bow sits above the post's Keep, with swords
        // tried first.
        if (GuardsMissing(post) == 0 || post.Demolishing) return;
        Good weapon;
        if (post.Input(Good.Sword) > Keep(post, Good.Sword)) weapon = Good.Sword;
        else if (post.Input(Good.Bow) > Keep(post, Good.Bow)) weapon = Good.Bow;
        else return;
        // A negative id means no idle carrier was found, and then nothing changes.
        int id = _idleCarriers[post.Player].FindNearest(post.Tile, int.MaxValue, _regions, _regions.RegionOf(post.Tile), null);
        if (id < 0) return;
        ref var s = ref _settlers[id];
        _idleCarriers[post.Player].Remove(id);
        post.TakeInput(weapon);
        MarkChanged(post);
        s.Kind = MilitaryRules.GuardWith(weapon);
        s.Hp = MilitaryRules.StartingHp(s.Kind, 0);
        s.Home = post.Id;
        s.Escorting = -1;
        post.GuardIds.Add(id);
        _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = id, Tile = s.Tile, SettlerKind = s.Kind, Home = s.Home });
        // When no walk to the post can be started, the guard takes up its home state at once.
        if (!TryStartWalk(id, ref s, post.Tile, SettlerTask.ToGuardPost, 0)) GuardHome(id, ref s);
    }

    private List<int> Escort(int trader)
    {
        var guards = new List<int>();
        // A trader without a home has been lost, so its guards are found by scanning every
        // settler. Otherwise only its home's guard list is searched.
        if (_settlers[trader].Home < 0)
        {
            for (int i = 0; i < _settlerCount; i++)
                if (_settlers[i].Escorting == trader && MilitaryRules.IsGuard(_settlers[i].Kind)) guards.Add(i);
        }
        else
        {
            foreach (int g in _buildings[_settlers[trader].Home].GuardIds)
                if (_settlers[g].Escorting == trader) guards.Add(g);
        }
        return guards;
    }

    private bool TraderWalk(int id, ref Settler s, HexCoord goal, SettlerTask task, Building setOff = null)
    {
        // A failed walk returns false before any guard is touched.
        if (!TryStartWalk(id, ref s, goal, task, 0)) return false;
        if (setOff != null)
            foreach (int g in setOff.GuardIds)
            {
                var guard = _settlers[g];
                if (guard.State == SettlerState.Idle && guard.Escorting < 0 && guard.Tile == setOff.Tile)
                {
                    _settlers[g].Escorting = id;
                    _soldiersAt[s.Player].Add(g, setOff.Tile);
                }
            }
        // Every escort not fighting and alive follows to the same goal. Walkers queue it as a
        // pending walk, and idle guards that cannot start retry next tick.
        foreach (int g in Escort(id))
        {
            ref var escort = ref _settlers[g];
            if (escort.Foe >= 0 || escort.Dead) continue;
            if (escort.State == SettlerState.Walking)
            {
                escort.HasPendingWalk = true;
                escort.PendingGoal = goal;
                escort.PendingTask = SettlerTask.Escort;
            }
            else if (escort.State == SettlerState.Idle && !TryStartWalk(g, ref escort, goal, SettlerTask.Escort, 0))
                escort.WakeTick = Tick + 1;
        }
        return true;
    }

    internal void Alarm(int target, int attacker)
    {
        ref var victim = ref _settlers[target];
        // Resolves the caravan under attack: the trader itself, or the trader a guard escorts.
        // Other victims raise no alarm.
        int trader = victim.Kind == SettlerKind.Trader ? target : MilitaryRules.IsGuard(victim.Kind) ? victim.Escorting : -1;
        if (trader < 0 || _settlers[trader].Dead) return;
        bool guarded = false;
        foreach (int g in Escort(trader))
        {
            ref var guard = ref _settlers[g];
            if (guard.Dead) continue;
            guarded = true;
            // Guards already fighting keep their current foe.
            if (guard.Foe >= 0) continue;
            guard.Foe = attacker;
            if (guard.State == SettlerState.Walking) guard.Answering = true;
            else if (guard.State == SettlerState.Idle) guard.WakeTick = Tick + 1;
        }
        ref var caravan = ref _settlers[trader];
        // A caravan halts only if at least one live guard exists and it is on one of its trip
        // walks.
        if (guarded && caravan.State == SettlerState.Walking
            && caravan.Task is SettlerTask.ToHome or SettlerTask.ToTrade or SettlerTask.TradeHome)
            caravan.Halted = true;
    }

    /// <summary>
    /// A halted trader waits in 14-tick steps while any live escort fights. It then resumes its
    /// halted task toward its destination or home, or runs the arrival handler with the task
    /// restored if no walk starts.
    /// </summary>
    private void CheckHalt(int id, ref Settler s)
    {
        bool guarded = false;
        bool fighting = false;
        foreach (int g in Escort(id))
            if (!_settlers[g].Dead)
            {
                guarded = true;
                fighting |= _settlers[g].Foe >= 0;
            }
        if (guarded && fighting)
        {
            s.WakeTick = Tick + 14;
            return;
        }
        s.Halted = false;
        s.Task = SettlerTask.None;
        var task = s.HaltedTask;
        var goal = task == SettlerTask.ToTrade ? _buildings[s.Destination].Tile : _buildings[s.Home].Tile;
        if (TraderWalk(id, ref s, goal, task)) return;
        s.Task = task;
        Arrive(id, ref s);
    }

    private void GuardLookAbout(int id, ref Settler s)
    {
        // A home guard standing at its post, not escorting and not in the soldier index, sleeps
        // until woken; any other guard looks for a fight.
        if (s.Escorting < 0 && s.Tile == _buildings[s.Home].Tile && !_soldiersAt[s.Player].Contains(id))
            s.WakeTick = int.MaxValue;
        else LookForFight(id, ref s);
    }

    /// <summary>
    /// Follows the escorted trader's walk end or current tile while it is still a live caravan, and
    /// otherwise drops the escort and heads to the post. Within one hex of the goal the guard stays
    /// put.
    /// </summary>
    private void GuardNoFoe(int id, ref Settler s)
    {
        var post = _buildings[s.Home];
        var trader = s.Escorting >= 0 ? _settlers[s.Escorting] : default;
        HexCoord goal;
        if (s.Escorting >= 0 && !trader.Dead && _caravansAt[trader.Player].Contains(s.Escorting))
            goal = trader.State == SettlerState.Walking ? WalkGoal(in trader) : trader.Tile;
        else
        {
            s.Escorting = -1;
            goal = post.Tile;
        }
        if (s.Tile == post.Tile && s.Escorting < 0) GuardHome(id, ref s);
        else if (HexCoord.Distance(s.Tile, goal) > 1) TryStartWalk(id, ref s, goal, SettlerTask.Escort, 0);
    }

    private static HexCoord WalkGoal(in Settler s)
    {
        // Replays the remaining path from WalkFrom to find where the walk ends; a two-step path
        // yields the tile two neighbours on.
        var tile = s.WalkFrom;
        foreach (HexDirection step in s.Path) tile = tile.Neighbor(step);
        return tile;
    }

    private void GuardArrive(int id, ref Settler s)
    {
        // A guard back at its post settles there unless its trader is still a caravan; otherwise
        // it stands and keeps watch.
        if (s.Tile == _buildings[s.Home].Tile && (s.Escorting < 0 || !_caravansAt[s.Player].Contains(s.Escorting)))
            GuardHome(id, ref s);
        else GuardStand(id, ref s);
    }

    private void GuardStand(int id, ref Settler s)
    {
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        // A standing guard re-checks every 7 ticks, and its position is updated in the soldier
        // index.
        s.WakeTick = Tick + 7;
        _soldiersAt[s.Player].Move(id, s.Tile);
    }

    private void GuardHome(int id, ref Settler s)
    {
        var post = _buildings[s.Home];
        _soldiersAt[s.Player].RemoveIfPresent(id);
        s.Escorting = -1;
        s.Foe = -1;
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        // A guard at home sleeps until woken, and it is released if the post is being demolished
        // or has more guards than wanted.
        s.WakeTick = int.MaxValue;
        if (post.Demolishing || post.GuardIds.Count > post.GuardsWanted) ReleaseGuard(id, ref s, post);
    }

    private void ReleaseGuard(int id, ref Settler s, Building post)
    {
        post.GuardIds.Remove(id);
        // Releasing a guard returns its weapon to the post's input and turns the settler back into
        // an idle carrier.
        post.AddInput(MilitaryRules.GuardWeapon(s.Kind));
        MarkChanged(post);
        UpdateSupplier(post);
        _soldiersAt[s.Player].RemoveIfPresent(id);
        s.Kind = SettlerKind.Carrier;
        s.Hp = 0;
        s.Home = -1;
        s.Escorting = -1;
        s.Foe = -1;
        _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = id, Tile = s.Tile, SettlerKind = s.Kind, Home = -1 });
        BecomeIdleCarrier(id, ref s);
    }

    private void LoseGuard(int id, ref Settler s)
    {
        // A lost guard's weapon drops as loot instead of returning to the post.
        DropLoot(s.Tile, MilitaryRules.GuardWeapon(s.Kind), 1);
        var post = _buildings[s.Home];
        post.GuardIds.Remove(id);
        MarkChanged(post);
        s.Home = -1;
        s.Escorting = -1;
    }

    /// <summary>
    /// Sums the good held as input across all of the player's storage buildings that are not
    /// removed, scanning every building.
    /// </summary>
    private int StockOf(int player, Good good)
    {
        int stock = 0;
        for (int i = 0; i < _buildings.Count; i++)
        {
            var b = _buildings[i];
            if (b.Player == player && !b.Removed && b.IsStorage) stock += b.Input(good);
        }
        return stock;
    }

    private void Afloat(int id, ref Settler s)
    {
        // Entering the water resets health and clears every combat target, and warships join the
        // list that UpdateWarships serves.
        s.Hp = MilitaryRules.StartingHp(s.Kind, 0);
        s.Foe = -1;
        s.Assault = -1;
        s.AimUnit = s.AimBuilding = -1;
        _boatsAt[s.Player].Move(id, s.Tile);
        if (s.Kind == SettlerKind.Warship) _warships.Add(id);
    }

    public int Ammunition(int id) => _settlers[id].Ammunition;

    /// <summary>
    /// Counts only passengers still alive; an id with no passenger entry gives 0.
    /// </summary>
    public int AboardCount(int id)
    {
        int count = 0;
        if (_aboard.TryGetValue(id, out var passengers))
            foreach (int p in passengers)
                if (!_settlers[p].Dead) count++;
        return count;
    }

    public void Arm(int id, int shots)
    {
        ref var ship = ref _settlers[id];
        if (ship.Kind != SettlerKind.Warship || ship.Dead) throw new ArgumentException("Not a warship.", nameof(id));
        // Example: shots 99 becomes MaxAmmunition, and negative counts become 0.
        ship.Ammunition = Math.Clamp(shots, 0, WarshipRules.MaxAmmunition);
        LoadChanged(id, in ship);
    }

    private void LoadChanged(int id, in Settler s) =>
        _events.Add(new WorldEvent { Kind = WorldEventKind.BoatLoad, Entity = id, Tile = s.Tile, Amount = s.Ammunition, Initial = AboardCount(id) });

    /// <summary>
    /// Totals the ammunition shortfall of this player's idle warships within 2 hexes of the berth,
    /// capped at 8. Example: two ships each short 5 gives 10, reported as 8.
    /// </summary>
    private int AmmunitionWanted(Building dock)
    {
        int wanted = 0;
        foreach (int id in _warships)
        {
            ref var ship = ref _settlers[id];
            if (!ship.Dead && ship.Player == dock.Player && ship.State == SettlerState.Idle && HexCoord.Distance(ship.Tile, dock.Berth) <= 2)
                wanted += WarshipRules.MaxAmmunition - ship.Ammunition;
        }
        return Math.Min(wanted, 8);
    }

    private void UpdateWarships()
    {
        // Iterating backwards lets RemoveAt drop dead ships without skipping the next one.
        for (int i = _warships.Count - 1; i >= 0; i--)
        {
            int id = _warships[i];
            ref var ship = ref _settlers[id];
            if (ship.Dead)
            {
                _warships.RemoveAt(i);
                continue;
            }
            if (ship.State == SettlerState.Idle && ship.Ammunition < WarshipRules.MaxAmmunition && Tick >= ship.NextLoad) LoadAmmunition(id, ref ship);
            // Adding id spreads aiming over the 7-tick cycle, so ships do not all aim on the same
            // tick.
            if ((Tick + id) % 7 == 0) TakeAim(id, ref ship);
            FireWeapons(id, ref ship);
        }
    }

    private void LoadAmmunition(int id, ref Settler s)
    {
        // Loads at most one stone per call from the first qualifying dock, and tries again after
        // 14 ticks.
        s.NextLoad = Tick + 14;
        foreach (var dock in _docks)
        {
            if (dock.Player != s.Player || dock.Removed || dock.Demolishing || dock.IsSite || HexCoord.Distance(s.Tile, dock.Berth) > 2) continue;
            bool outfitting = dock.Expedition is { Phase: ExpeditionPhase.Gathering or ExpeditionPhase.Ready };
            // While an expedition gathers or is ready, the stone it needs stays reserved. Example:
            // reserved 4 and 4 in stock skips the dock, while 5 gives one up.
            int reserved = outfitting ? DockRules.ExpeditionGoods(Good.Stone, dock.Faction) : 0;
            if (dock.Input(Good.Stone) <= reserved) continue;
            dock.TakeInput(Good.Stone);
            dock.NextRequestTick = Tick;
            MarkChanged(dock);
            s.Ammunition++;
            LoadChanged(id, in s);
            return;
        }
    }

    /// <summary>
    /// Boats are targets whenever alive. Others must be outside a garrison, in the open, and either
    /// fighters, scouts or traders.
    /// </summary>
    private bool Targetable(int id, in Settler t) =>
        !t.Dead
        && (Boats.IsBoat(t.Kind)
            || (t.Task != SettlerTask.Garrisoned && InTheOpen(id, in t)
                && (MilitaryRules.Fights(t.Kind) || t.Kind is SettlerKind.Scout or SettlerKind.Trader)));
}
