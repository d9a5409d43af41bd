using System;
using System.Collections.Generic;
using System.Linq;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim.Pathfinding;

namespace Settlings.Sim;

public sealed partial class World
{
    // From here they answer to the player.
    private void Enlist(int id, ref Settler s)
    {
        var building = _buildings[s.Destination];
        // Recruiting is cleared even if the building turns out to be removed.
        building.Recruiting = false;

        // The building was torn down while this man was walking over. He becomes a carrier, not the
        // soldier he was training to be.
        if (building.Removed)
        {
            s.Enlisting = 0;
            BecomeIdleCarrier(id, ref s);
            return;
        }

        // The large temple does not make soldiers, it makes priests.
        if (building.Type == BuildingType.LargeTemple)
        {
            s.Kind = SettlerKind.Priest;
            s.Home = -1;
            _events.Add(new WorldEvent
            {
                Kind = WorldEventKind.SettlerAssigned,
                Entity = id,
                Tile = s.Tile,
                SettlerKind = s.Kind,
                Home = -1,
            });
            s.State = SettlerState.Idle;
            s.Task = SettlerTask.None;
            s.Destination = -1;
            // He looks for something to do on the very next tick.
            s.WakeTick = Tick + 1;
            return;
        }

        s.Kind = MilitaryRules.SoldierWith(s.JobGood);
        s.Rank = s.Enlisting;
        s.Enlisting = 0;
        s.Hp = MilitaryRules.MaxHp(s.Kind, s.Rank);
        s.Home = -1;
        _events.Add(new WorldEvent
        {
            Kind = WorldEventKind.SettlerAssigned,
            Entity = id,
            Tile = s.Tile,
            SettlerKind = s.Kind,
            Home = -1,
            Rank = s.Rank,
        });

        BecomeFreeSoldier(id, ref s);
    }

    // This man stands at a tile with nothing to do. Not garrisoned, not given an order.
    private void BecomeFreeSoldier(int id, ref Settler s)
    {
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        s.Destination = -1;
        // He idles 7 ticks before looking again.
        s.WakeTick = Tick + 7;
        _freeSoldiers[FreeIndex(s.Player, s.Kind)].Move(id, s.Tile);
        _soldiersAt[s.Player].Move(id, s.Tile);
    }

    /// <summary>
    /// Three free lists per player, in order: others, bowmen, special kinds. Player 2's bowmen use
    /// index 7, so the list array needs PlayerCount * 3 entries.
    /// </summary>
    private static int FreeIndex(int player, SettlerKind kind) =>
        player * 3 + (kind == SettlerKind.Bowman ? 1 : MilitaryRules.IsSpecial(kind) ? 2 : 0);

    // Soldiers only, and never one on his way to a job.
    private List<int> OrderableSoldiers(int player, int[] ids)
    {
        var orderable = new List<int>();
        // A garrison never gives up its last man.
        Dictionary<int, int>? passing = null;
        foreach (var id in ids)
        {
            // Out-of-range ids and repeats are dropped silently.
            if (id < 0 || id >= _settlerCount || orderable.Contains(id)) continue;
            ref var s = ref _settlers[id];
            if (s.Player != player || !MilitaryRules.IsSoldier(s.Kind) || s.Hp <= 0) continue;
            // A soldier walking to a job is never orderable.
            if (s.Task == SettlerTask.ToBarracks) continue;

            if (s.Home >= 0)
            {
                passing ??= new Dictionary<int, int>();
                var home = _buildings[s.Home];
                // Men already let go from this home this call are subtracted from the garrison, so
                // one order cannot strip it. With 3 inside, the first two pass and the third is
                // kept. A man who is not garrisoning a standing military building counts 0, so he
                // is skipped.
                var leaving = (s.Task == SettlerTask.Garrisoned && MilitaryRules.IsMilitary(home.Type)
                    && !home.Demolishing)
                    ? home.GarrisonIds.Count - passing.GetValueOrDefault(home.Id)
                    : 0;
                // 1 or less means letting him go would leave the building empty.
                if (leaving <= 1) continue;
                passing[home.Id] = passing.GetValueOrDefault(home.Id) + 1;
            }

            orderable.Add(id);
        }
        return orderable;
    }

    // Priests standing or walking somewhere, scouts on the move or aboard, and the boats that can
    // take an order.
    private List<int> OrderableOthers(int player, int[] ids)
    {
        var orderable = new List<int>();
        foreach (var id in ids)
        {
            if (id < 0 || id >= _settlerCount || orderable.Contains(id)) continue;
            ref var s = ref _settlers[id];
            if (s.Player != player || s.Dead) continue;
            if (s.Kind == SettlerKind.Priest
                && (s.State == SettlerState.Idle || s.State == SettlerState.Walking && s.Task == SettlerTask.ToPosition))
                orderable.Add(id);
            else if (s.Kind == SettlerKind.Scout && (s.State == SettlerState.Walking || s.Task == SettlerTask.Aboard))
                orderable.Add(id);
            else if (s.Kind is SettlerKind.Pioneer or SettlerKind.Geologist)
                orderable.Add(id);
            else if ((s.Kind is SettlerKind.Ferry or SettlerKind.Warship) && OrderableFerry(id))
                orderable.Add(id);
        }

        return orderable;
    }

    // A man inside a building leaves it.
    private void StepOut(int id)
    {
        ref var s = ref _settlers[id];
        if (s.Home >= 0) LeaveGarrison(id, ref s, _buildings[s.Home]);
    }

    // Passable tiles around a center, ring by ring outward.
    private IEnumerable<HexCoord> FormationSpots(HexCoord center)
    {
        // Ring 0 is the center itself. Spots reach out to 12 rings. The square loop is
        // filtered down to the exact ring.
        for (var ring = 0; ring <= 12; ring++)
            for (var dy = -ring; dy <= ring; dy++)
                for (var dx = -ring; dx <= ring; dx++)
                {
                    var tile = center + new HexCoord(dx, dy);
                    if (HexCoord.Distance(center, tile) == ring && _map.IsPassable(tile)) yield return tile;
                }
    }

    private void Order(int id, ref Settler s, HexCoord goal, SettlerTask task)
    {
        // A man pulled out of a fight is retreating and does not answer blows on the way.
        s.Retreating = s.Foe >= 0 || s.Answering || s.Task is SettlerTask.ToFight or SettlerTask.Fight;
        s.Foe = -1;
        s.Answering = false;
        s.Resume = false;
        if (task == SettlerTask.ToPosition) s.OrderedTo = goal;
        s.Field = true;
        _freeSoldiers[FreeIndex(s.Player, s.Kind)].RemoveIfPresent(id);
        // The building stops counting him as incoming before Destination is dropped, or its
        // expected count would stay too high.
        if (s.Task == SettlerTask.ToGarrison && s.Destination >= 0)
        {
            NoLongerIncoming(_buildings[s.Destination], in s);
            s.Destination = -1;
        }

        // A walk in progress is not cut off here. The new goal is kept as pending and replaces the
        // current walk later.
        if (s.State == SettlerState.Walking)
        {
            s.HasPendingWalk = true;
            s.PendingGoal = goal;
            s.PendingTask = task;
        }
        else if (!TryStartWalk(id, ref s, goal, task, 0))
        {
            BecomeFieldSoldier(id, ref s);
        }
    }

    // The walk fell through. He waits where he stands and looks again shortly.
    private void BecomeFieldSoldier(int id, ref Settler s)
    {
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        s.Destination = -1;
        s.WakeTick = Tick + 7;
        _soldiersAt[s.Player].Move(id, s.Tile);
    }

    private void LookForFight(int id, ref Settler s)
    {
        // Held in place: he waits the hold out.
        if (s.HeldUntil > Tick)
        {
            s.Task = SettlerTask.None;
            s.WakeTick = s.HeldUntil;
            return;
        }

        // A foe already chosen is kept while he is in the open, at war and not too far off.
        int foe;
        if (s.Foe >= 0)
        {
            var held = _settlers[s.Foe];
            foe = !held.Dead && InTheOpen(s.Foe, in held) && AtWar(s.Player, held.Player)
                && HexCoord.Distance(s.Tile, held.Tile) <= MilitaryRules.EngageRadius(s.Kind) * 2 ? s.Foe : NearestFoe(in s);
        }
        else foe = NearestFoe(in s);
        if (foe < 0)
        {
            s.Foe = -1;
            s.Task = SettlerTask.None;
            s.WakeTick = Tick + 7;
            if (MilitaryRules.IsGuard(s.Kind)) GuardNoFoe(id, ref s);
            else if (s.Assault >= 0) PressAssault(id, ref s);
            else if (s.Resume)
            {
                // One walk was taken off him for a fight of his own. It is put back, and it ends
                // where it was meant to.
                s.Resume = false;
                // The walk goes back to OrderedTo, the goal of his last order.
                if (!TryStartWalk(id, ref s, s.OrderedTo, SettlerTask.ToPosition, 0)) BecomeFieldSoldier(id, ref s);
            }
            else
            {
                // Nothing left to walk to: he stays wherever the fight drew him.
                s.Field = false;
                _freeSoldiers[FreeIndex(s.Player, s.Kind)].Move(id, s.Tile);
            }
            return;
        }

        s.Foe = foe;
        Alarm(foe, id);
        var target = _settlers[foe].Tile;
        // Within reach he strikes; otherwise he walks until the foe is within reach, or gives up
        // for now if there is no way there.
        var reach = MilitaryRules.Reach(s.Kind);
        if (HexCoord.Distance(s.Tile, target) <= reach)
        {
            // A swing takes 17 ticks.
            StartWork(id, ref s, Rules.AttackTicks, SettlerTask.Fight);
            return;
        }
        _freeSoldiers[FreeIndex(s.Player, s.Kind)].RemoveIfPresent(id);
        // Reach is passed as the stop distance, so he halts once the foe is within range.
        if (!TryStartWalk(id, ref s, target, SettlerTask.ToFight, reach))
        {
            s.Foe = -1;
            s.WakeTick = Tick + 7;
        }
    }

    private int NearestFoe(in Settler s)
    {
        var best = -1;
        var bestDistance = int.MaxValue;
        // Only foes in his own region count, so he never picks one he cannot walk to.
        var region = _regions.RegionOf(s.Tile);
        for (var other = 0; other < PlayerCount; other++)
        {
            if (!AtWar(s.Player, other)) continue;
            Consider(_soldiersAt[other].FindNearest(s.Tile, MilitaryRules.EngageRadius(s.Kind), _regions, region, null),
                s.Tile, ref best, ref bestDistance);
            Consider(_caravansAt[other].FindNearest(s.Tile, MilitaryRules.EngageRadius(s.Kind), _regions, region, null),
                s.Tile, ref best, ref bestDistance);
            // One who shoots looks over water within his reach for warships.
            if (MilitaryRules.Reach(s.Kind) > 1 && _warships.Count > 0)
                Consider(_boatsAt[other].FindNearest(s.Tile, MilitaryRules.Reach(s.Kind), null, 0, _isWarship ??= IsWarship),
                    s.Tile, ref best, ref bestDistance);
        }
        return best;
    }

    // Each tower fires every seventh tick, staggered by its id. Its bowmen each keep their own
    // cooldown and share one target until it falls.
    private void ShootFromTowers()
    {
        foreach (var tower in _military)
        {
            // (Tick + Id) % 7 staggers the towers. A tower with id 3 fires at ticks 4, 11, 18 and
            // so on.
            if ((Tick + tower.Id) % 7 != 0 || tower.GarrisonIds.Count == 0 || tower.Demolishing) continue;
            var foe = int.MinValue;
            foreach (var sid in tower.GarrisonIds)
            {
                ref var shooter = ref _settlers[sid];
                if (shooter.Kind != SettlerKind.Bowman || Tick < shooter.NextVolley) continue;

                // foe starts at int.MinValue, meaning no target has been looked up yet this
                // volley. That way a tower with no ready bowman never searches, and every bowman
                // shares one search until the target dies.
                if (foe == int.MinValue || (foe >= 0 && _settlers[foe].Dead)) foe = TowerTarget(tower);
                if (foe < 0) break;

                // Each bowman waits 17 ticks between shots, whatever the tower's 7-tick rhythm.
                shooter.NextVolley = Tick + 17;
                var range = Strength(shooter.Player, tower.Tile);
                if (_edges[shooter.Player]) range = range * 110 / 100;
                // Damage is in hundredths. Damage 3 at range 90 is 270, so 2 lands and 70 carries
                // over. The next blow is 270 + 70 = 340, so 3 lands and 40 carries.
                var exact = MilitaryRules.Damage(shooter.Kind, shooter.Rank) * range + shooter.DamageCarry;
                shooter.DamageCarry = exact % 100;
                // Any shot that gets this far does at least one point, even at very low strength.
                var damage = Math.Max(1, exact / 100);
                _events.Add(new WorldEvent
                {
                    Kind = WorldEventKind.Shot,
                    Entity = sid,
                    Tile = _settlers[foe].Tile,
                    Amount = 1,
                });
                ref var foeSettler = ref _settlers[foe];
                foeSettler.Hp = Math.Max(0, foeSettler.Hp - damage);
                if (foeSettler.Hp == 0) Kill(foe, ref foeSettler);
                else _events.Add(new WorldEvent
                {
                    Kind = WorldEventKind.SettlerHit,
                    Entity = foe,
                    Tile = foeSettler.Tile,
                    Amount = foeSettler.Hp,
                });
            }
        }
    }

    // The nearest enemy soldier within a bowman's reach; on a tie, the lower id.
    private int TowerTarget(Building tower)
    {
        var reach = MilitaryRules.Reach(SettlerKind.Bowman);
        var best = -1;
        var bestDistance = int.MaxValue;
        for (var other = 0; other < PlayerCount; other++)
        {
            if (!AtWar(tower.Player, other)) continue;
            var shot = _soldiersAt[other].FindNearest(tower.Tile, reach);
            if (shot < 0) continue;
            var distance = HexCoord.Distance(tower.Tile, _settlers[shot].Tile);
            // A soldier is skipped if he is farther off, or at the same distance with an id no
            // lower than the best. Equal distances therefore go to the lowest id, whatever the
            // player loop order.
            if (distance >= bestDistance && (distance != bestDistance || shot >= best)) continue;
            best = shot;
            bestDistance = distance;
        }
        return best;
    }

    // Reports the nearest enemy soldier in sight, then stays quiet for a while.
    private void KeepWatch(Building tower)
    {
        if (Tick < tower.NextAlarm) return;
        var watched = -1;
        var bestDistance = int.MaxValue;
        for (var other = 0; other < PlayerCount; other++)
        {
            if (!AtWar(tower.Player, other)) continue;
            var seen = _soldiersAt[other].FindNearest(tower.Tile, WatchRules.Radius);
            if (seen < 0) continue;
            var distance = HexCoord.Distance(tower.Tile, _settlers[seen].Tile);
            // Same tie rule as the tower's target: nearest first, then the lowest id.
            if (distance >= bestDistance && (distance != bestDistance || seen >= watched)) continue;
            watched = seen;
            bestDistance = distance;
        }
        if (watched < 0) return;

        // After a sighting the tower stays quiet for 420 ticks, even if closer enemies come.
        tower.NextAlarm = Tick + 420;
        _events.Add(new WorldEvent
        {
            Kind = WorldEventKind.EnemySighted,
            Entity = tower.Id,
            Player = tower.Player,
            Tile = _settlers[watched].Tile,
        });
    }

    private bool IsWarship(int id) => _settlers[id].Kind == SettlerKind.Warship;

    // Whether a man can be struck: caravans and guards when they are on the map, everyone else
    // when he is not inside a building.
    private bool InTheOpen(int id, in Settler s)
    {
        if (s.Kind == SettlerKind.Trader) return _caravansAt[s.Player].Contains(id);
        if (MilitaryRules.IsGuard(s.Kind)) return _soldiersAt[s.Player].Contains(id);
        return s.Home < 0;
    }

    // One blow at the foe he has.
    private void Strike(int id, ref Settler s)
    {
        if (s.Foe < 0) return;
        var foe = s.Foe;
        ref var target = ref _settlers[foe];
        if (!AtWar(s.Player, target.Player)) { s.Foe = -1; return; }

        // A caravan can be hit from a little further off.
        var reach = MilitaryRules.Reach(s.Kind) + (target.Kind == SettlerKind.Trader ? 3 : 0);
        // Out of reach, held or with a foe not in the open, he skips the blow but keeps the foe.
        if (s.HeldUntil > Tick || target.Hp <= 0 || !InTheOpen(foe, in target)
            || HexCoord.Distance(s.Tile, target.Tile) > reach) return;

        // A wolf's bite holds its victim in place, though not again right after a hold has run out.
        if (s.Kind == SettlerKind.Trapper && !Boats.IsBoat(target.Kind)
            && (target.HeldUntil == 0 || Tick >= target.HeldUntil + 70))
            target.HeldUntil = Tick + MilitaryRules.SnareTicksFor(target.Kind);

        // Strength abroad and the frontier bonus scale the blow; what does not make a whole point
        // carries over to the next one.
        var range = MilitaryRules.IsGuard(s.Kind) ? 100 : Strength(s.Player, s.Tile);
        // The frontier bonus adds a tenth with integer rounding: 100 becomes 110, 90 becomes 99.
        // Guards do not get it.
        if (_edges[s.Player] && MilitaryRules.IsSoldier(s.Kind)) range = range * 110 / 100;
        var exact = MilitaryRules.Damage(s.Kind, s.Rank) * range + s.DamageCarry;
        s.DamageCarry = exact % 100;

        var damage = Math.Max(1, exact / 100);
        // Halving still leaves at least 1, so damage 1 stays 1.
        if (InEnemyEffect(s.Player, s.Tile, Spell.DustStorm)) damage = Math.Max(1, damage / 2);

        // A foe about to die in the middle of his own swing still lands it.
        if (target.Hp <= damage && target.State == SettlerState.Working && target.Task == SettlerTask.Fight
            && !(target.WakeTick > Tick))
        {
            target.State = SettlerState.Idle;
            Strike(foe, ref target);
        }

        // A naphtha thrower sets the ground alight; a boat is left on the water for all that.
        if (s.Kind == SettlerKind.NaphthaThrower && !Boats.IsBoat(target.Kind)) SetAlight(s.Player, target.Tile);

        target.Hp = Math.Max(0, target.Hp - damage);
        if (target.Hp == 0)
        {
            Kill(foe, ref target);
            return;
        }

        _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerHit, Entity = foe, Tile = target.Tile, Amount = target.Hp });

        // A man who is hit and has no foe yet fights back, unless he is on his way into a garrison
        // or retreating.
        if (target.Foe >= 0 || target.Task == SettlerTask.ToGarrison
            || !MilitaryRules.Fights(target.Kind)) return;
        if (target.State == SettlerState.Idle)
        {
            target.Foe = id;
            target.WakeTick = Tick + 1;
        }
        else if (target.State == SettlerState.Walking
            && target.Task is SettlerTask.ToPosition or SettlerTask.ToAssault or SettlerTask.ToFight
            && !target.Retreating)
        {
            target.Foe = id;
            target.Answering = true;
        }
    }

    private void PressAssault(int id, ref Settler s)
    {
        var building = _buildings[s.Assault];
        if (building.Removed || building.Demolishing) { EndAssault(id, ref s); return; }

        if (building.Player == s.Player)
        {
            // The building is his own side's by now: he garrisons it if there is room.
            s.Assault = -1;
            // His side took the building while he was on the way. With no room left, he goes free.
            if (!HasRoom(building, s.Kind, false))
            {
                EndAssault(id, ref s);
                return;
            }
            // Within 4 tiles he enters at once without walking.
            if (HexCoord.Distance(s.Tile, building.Tile) <= 4)
            {
                s.Field = false;
                EnterGarrison(id, ref s, building);
                return;
            }

            s.Destination = building.Id;
            // He is counted as incoming before the walk starts. If the walk fails, the count is
            // taken back so the building does not wait for him.
            if (s.Kind == SettlerKind.Bowman) building.IncomingBowmen++; else building.IncomingSwordsmen++;
            if (!TryStartWalk(id, ref s, building.Tile, SettlerTask.ToGarrison, 0))
            {
                if (s.Kind == SettlerKind.Bowman) building.IncomingBowmen--; else building.IncomingSwordsmen--;
                s.Destination = -1;
                EndAssault(id, ref s);
            }
            else s.Field = false;
            return;
        }

        if (!AtWar(s.Player, building.Player)) { EndAssault(id, ref s); return; }

        // The walk stops one tile short. If it cannot start, he is left as he is and tries again
        // on his next wake.
        if (HexCoord.Distance(s.Tile, building.Tile) > 4) { TryStartWalk(id, ref s, building.Tile, SettlerTask.ToAssault, 1); return; }
        if (building.GarrisonIds.Count == 0)
        {
            // An empty building is taken, though not by a special unit.
            if (MilitaryRules.IsSpecial(s.Kind)) return;

            Capture(building, s.Player);
            s.Assault = -1;
            s.Field = false;
            EnterGarrison(id, ref s, building);
            return;
        }

        // The first defender steps out to meet him.
        var holder = building.GarrisonIds[0];
        ref var def = ref _settlers[holder];
        LeaveGarrison(holder, ref def, building);
        def.Field = true;
        _freeSoldiers[FreeIndex(def.Player, def.Kind)].RemoveIfPresent(holder);
        def.Foe = id;
        def.WakeTick = Tick + 1;
        s.Foe = holder;
        s.WakeTick = Tick + 1;
    }

    private void EndAssault(int id, ref Settler s)
    {
        s.Assault = -1;
        s.Field = false;
        BecomeFreeSoldier(id, ref s);
    }

    // The building changes hands; the old owner's claim goes with him.
    private void Capture(Building building, int player)
    {
        // The previous owner goes in the event's Amount.
        var previousOwner = building.Player;
        building.Player = player;
        // The claim is removed while Claiming still says it was held, and it is never removed
        // twice.
        if (_territory != null && building.Claiming)
        {
            _territory.RemoveClaim(building.Id, _hasBuilding, false);
            ApplyTerritoryChanges();
        }
        building.Claiming = false;
        building.IncomingSwordsmen = 0;
        building.IncomingBowmen = 0;
        building.GarrisonTarget = null;
        _events.Add(new WorldEvent
        {
            Kind = WorldEventKind.BuildingCaptured,
            Entity = building.Id,
            Tile = building.Tile,
            Player = player,
            BuildingType = building.Type,
            Amount = previousOwner,
        });
        MarkChanged(building);
    }

    private void Kill(int id, ref Settler s)
    {
        // A boat is sunk first and then goes through the same clearing as everyone else.
        if (Boats.IsBoat(s.Kind))
            Sink(id, ref s);
        if (s.Kind == SettlerKind.Trader) LoseCaravan(id, ref s);
        else if (MilitaryRules.IsGuard(s.Kind)) LoseGuard(id, ref s);
        // A wild creature was never in any player's indexes.
        if (Wildlife.IsWild(s.Kind)) WildDied(s);
        else
        {
            _soldiersAt[s.Player].RemoveIfPresent(id);
            _freeSoldiers[FreeIndex(s.Player, s.Kind)].RemoveIfPresent(id);
            if (s.Kind == SettlerKind.Phantom)
                _caravansAt[s.Player].RemoveIfPresent(id);
        }

        // A man on the move lets go of the path he held, and a building he was coming to stops
        // expecting him.
        if (s.State == SettlerState.Walking)
            HoldPath(s.WalkFrom, s.Path, -1);
        // Done before Task is reset below, or the building would keep waiting for a dead man.
        if (s.Task == SettlerTask.ToGarrison && s.Destination >= 0)
        {
            NoLongerIncoming(_buildings[s.Destination], in s);
        }

        s.Hp = 0;
        s.HasPendingWalk = false;
        s.State = SettlerState.Idle;
        s.Task = SettlerTask.None;
        s.Destination = -1;
        s.Foe = -1;
        // int.MaxValue means the dead man is never woken again.
        s.WakeTick = int.MaxValue;
        _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerDied, Entity = id, Tile = s.Tile });
    }

    // Full strength on his own ground, his strength abroad anywhere else.
    public int Strength(int player, HexCoord tile) =>
        _territory == null || _territory.OwnerOf(tile) == player ? 100 : _strengthAbroad[player];

    public int StrengthAbroad(int player) => _strengthAbroad[player];
    /// <summary>
    /// Per player there are 36 slots, one per good, indexed player * 36 + good.
    /// </summary>
    private void AddProduced(Building home, Good good) { Stats.AddProduced(good); _producedBy[home.Player * Rules.GoodCount + (byte)good]++; }

    public Relation RelationOf(int player, int other) => _relations[player * PlayerCount + other];
    public bool AtWar(int player, int other) => _relations[player * PlayerCount + other] == Relation.War;
    public bool Allied(int player, int other) => _relations[player * PlayerCount + other] == Relation.Alliance;

    // The whole table, one row per player.
    public ReadOnlySpan<Relation> Relations => _relations;

    public IReadOnlyList<Notice> Notices => _notices;

    public IReadOnlyList<Proposal> Proposals => _proposals;

    private bool IsOtherPlayer(int player, int other) => other >= 0 && other < PlayerCount && other != player;

    private CommandOutcome Propose(int player, int other, Relation wanted)
    {
        var current = RelationOf(player, other);
        var a = Math.Min(player, other);
        var b = Math.Max(player, other);
        var notice = _notices.FindIndex(n => n.A == a && n.B == b);
        if (wanted == current) return CommandOutcome.NotAllowed;

        if (DiplomacyRules.NeedsAgreement(current, wanted))
        {
            // An offer from the other one that goes at least this far is taken up at once.
            var ask = _proposals.FindIndex(p => p.From == other && p.To == player && p.Relation >= wanted);
            if (ask >= 0)
            {
                _proposals.RemoveAt(ask);
                SetRelation(player, other, wanted);
            }
            else
            {
                // Restated rather than stacked: one player has one offer to another at a time.
                _proposals.RemoveAll(p => p.From == player && p.To == other);
                _proposals.Add(new Proposal(player, other, wanted));
            }
            DiplomacyChanged();
            return CommandOutcome.Accepted;
        }

        // Anything else waits out a notice period; a pending notice that already goes at least as
        // far makes this one moot.
        if (notice >= 0 && _notices[notice].To <= wanted) return CommandOutcome.NotAllowed;

        // A notice replaces any pending offer between the two, in either direction.
        _proposals.RemoveAll(p => p.From == a && p.To == b || p.From == b && p.To == a);
        if (notice >= 0)
        {
            var replaced = _notices[notice];
            // The notice keeps its original due tick, so changing what it asks for does not reset
            // the clock.
            _notices[notice] = new Notice(replaced.A, replaced.B, wanted, replaced.Tick);
        }
        else _notices.Add(new Notice(a, b, wanted, Tick + DiplomacyRules.NoticeTicks));
        DiplomacyChanged();
        return CommandOutcome.Accepted;
    }

    private void ServeNotices()
    {
        for (var i = 0; i < _notices.Count; i++)
        {
            var notice = _notices[i];
            if (notice.Tick > Tick) continue;
            // i-- keeps the loop from skipping the notice that moves into this slot.
            _notices.RemoveAt(i--);
            SetRelation(notice.A, notice.B, notice.To);
        }
    }

    private void SetRelation(int player, int other, Relation relation)
    {
        // This is read before the table is overwritten, so leaving war can be detected below.
        var was = AtWar(player, other);
        // The table is kept symmetric; both cells always change together.
        _relations[player * PlayerCount + other] = relation;
        _relations[other * PlayerCount + player] = relation;
        // A pending notice is void, and so is any offer the new relation already meets.
        _notices.RemoveAll(n => n.A == Math.Min(player, other) && n.B == Math.Max(player, other));
        // Only offers the new relation already meets are dropped. An offer for something further
        // stays open.
        _proposals.RemoveAll(p => (p.From == player && p.To == other || p.From == other && p.To == player)
            && p.Relation <= relation);
        DiplomacyChanged();

        // Going to war ends whatever they had agreed.
        if (relation == Relation.War) EndAgreements(player, other);

        // Only going from war to something else sends soldiers home, and it sends both sides.
        if (was && relation != Relation.War)
        {
            SendHome(player, other);
            SendHome(other, player);
        }
    }

    // Soldiers standing on the other one's land or assaulting his buildings are sent to their
    // nearest claiming building, each to his own spot around it.
    private void SendHome(int player, int other)
    {
        Dictionary<int, IEnumerator<HexCoord>>? formations = null;
        for (var i = 0; i < _settlerCount; i++)
        {
            ref var s = ref _settlers[i];
            if (s.Player != player || !MilitaryRules.IsSoldier(s.Kind) || s.Dead || s.Home >= 0) continue;
            // A soldier is sent home only if he is assaulting one of the other's buildings or
            // standing on the other's land.
            if ((s.Assault < 0 || _buildings[s.Assault].Player != other) && OwnerOf(s.Tile) != other) continue;

            s.Assault = -1;
            Building? border = null;
            foreach (var b in _military)
                if (b.Player == player && b.Claiming && (border == null
                    || HexCoord.Distance(b.Tile, s.Tile) < HexCoord.Distance(border.Tile, s.Tile))) border = b;
            // With no claiming building of his own, he is left where he is.
            if (border == null) continue;

            formations ??= new Dictionary<int, IEnumerator<HexCoord>>();
            if (!formations.TryGetValue(border.Id, out var spots))
                formations[border.Id] = spots = FormationSpots(border.Tile)
                    .Where(t => HexCoord.Distance(border.Tile, t) > BuildingRules.FootprintReach(border.Type, border.Faction)).GetEnumerator();
            // When a building runs out of spots, the rest of the soldiers stay put.
            if (spots.MoveNext()) Order(i, ref s, spots.Current, SettlerTask.ToPosition);
        }
        // The enumerators are iterators, so they are disposed here.
        if (formations != null) foreach (var spots in formations.Values) spots.Dispose();
    }

    // One event per tick, however many changes the tick made.
    private void DiplomacyChanged()
    {
        // Any number of changes in one tick produce one event.
        if (_diplomacyChangedTick == Tick) return;
        _diplomacyChangedTick = Tick;
        _events.Add(new WorldEvent { Kind = WorldEventKind.DiplomacyChanged, Entity = -1 });
    }

    private void CheckStatus()
    {
        if (_match.Mode == GameMode.Free || IsOver) return;

        // A player without a claiming building has lost; in a production match the others'
        // progress is brought up to date.
        for (var p = 0; p < PlayerCount; p++)
        {
            if (_status[p] != PlayerStatus.Playing) continue;
            // Losing his last claiming building loses the match, even with soldiers still in the
            // field.
            if (!_military.Any(b => b.Player == p && b.Claiming)) SetStatus(p, PlayerStatus.Defeated);
            else if (_match.Mode == GameMode.Economy && Produced(p, _match.TargetGood) != _progress[p])
            {
                _progress[p] = Produced(p, _match.TargetGood);
                _events.Add(new WorldEvent { Kind = WorldEventKind.PlayerChanged, Entity = -1, Player = p });
            }
        }

        var winner = -1;
        if (_match.Mode == GameMode.Economy)
        {
            // On a production win, the first player in index order to reach the target wins the
            // tie.
            for (var p = 0; p < PlayerCount && winner < 0; p++)
                if (_status[p] == PlayerStatus.Playing && AllianceProgress(p) >= _match.TargetCount) winner = p;
        }

        // The last side standing wins: everyone still playing is allied with the first of them.
        var first = Array.IndexOf(_status, PlayerStatus.Playing);
        var oneSide = first >= 0;
        for (var p = first + 1; p < PlayerCount && oneSide; p++)
            if (_status[p] == PlayerStatus.Playing && !Allied(first, p)) oneSide = false;
        // A one-player match never ends by last-side-standing.
        if (winner < 0 && PlayerCount > 1 && oneSide) winner = first;
        // The match goes on unless there is a winner or no one is still playing. With no one
        // playing, everyone still marked Playing is set to Lost.
        if (winner < 0 && first >= 0) return;

        for (var p = 0; p < PlayerCount; p++)
            if (winner >= 0 && Allied(winner, p)) SetStatus(p, PlayerStatus.Won);
            else if (_status[p] == PlayerStatus.Playing) SetStatus(p, PlayerStatus.Defeated);
        Winner = winner;
        IsOver = true;
    }

    private int AllianceProgress(int player)
    {
        var total = 0;
        for (var other = 0; other < PlayerCount; other++)
            if (Allied(player, other)) total += _progress[other];
        return total;
    }
}
