/*
 * Validates one player command against the world and either carries it out or returns the
 * CommandOutcome that says why it was refused. Apply checks the player index, whether the game is
 * over and whether the player is defeated, then dispatches on the command kind. Within each case
 * the checks run in a fixed order and state changes only after all of them pass, so the first
 * failing check decides the outcome. Several kinds reuse Count and SettlerIds for other values,
 * such as a spell, a target player, a flag, a good, a relation or coordinates. OwnBuildingAt and
 * CheckPlayer are the shared lookups the cases rely on.
 */
using System;
using System.Linq;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim.Pathfinding;

namespace Settlings.Sim;

public sealed partial class World
{
    private CommandOutcome Apply(in PlayerCommand command)
    {
        // The player check runs before anything indexed by player (_status, _factions, _mana), so
        // those lookups only ever see an index that CheckPlayer has accepted.
        var checkPlayer = CheckPlayer(command.Player);
        if (checkPlayer is not CommandOutcome.Accepted)
            return checkPlayer;
        if (IsOver)
            return CommandOutcome.GameOver;
        if (_status[command.Player] == PlayerStatus.Defeated)
            return CommandOutcome.Defeated;

        switch (command.Kind)
        {
            case CommandKind.PlaceBuilding:
            {
                if (!Enum.IsDefined(command.BuildingType))
                    return CommandOutcome.UnknownCommand;
                if (!BuildingRules.IsPlaceable(command.BuildingType) ||
                    !FactionRules.CanBuild(command.BuildingType, _factions[command.Player]))
                    return CommandOutcome.NotAllowed;
                // Count is the turn of the footprint here and must lie in 0 to HexCoord.Turns - 1;
                // the same value is passed to CheckBuildSite, OwnsFootprint and the placement
                // call.
                if (command.Count is < 0 or >= HexCoord.Turns)
                    return CommandOutcome.InvalidCount;
                var outcome = CheckBuildSite(command.Tile, command.BuildingType,
                    _factions[command.Player], command.Count);
                // An accepted site still gets the ownership check, so one outside own territory
                // reports OutsideTerritory; only Accepted actually places anything.
                if (outcome is CommandOutcome.Accepted)
                {
                    if (!OwnsFootprint(command.Player, command.BuildingType, command.Tile, command.Count))
                        outcome = CommandOutcome.OutsideTerritory;
                }
                if (outcome == CommandOutcome.Accepted)
                {
                    // In sandbox mode the building is placed finished at once; otherwise only a
                    // construction site is laid down.
                    if (Sandbox)
                        PlaceFinished(command.Player, command.BuildingType, command.Tile, command.Count);
                    else
                        PlaceSite(command.Player, command.BuildingType, command.Tile, command.Count);
                }
                return outcome;
            }
            case CommandKind.SpawnCarriers:
            {
                // Only the sandbox hands out settlers.
                if (!Sandbox)
                    return CommandOutcome.NotAllowed;
                // Count is the number of carriers, from 1 to PlayerCommand.MaxCarriersPerCommand,
                // and every one of them is spawned on the same passable tile.
                if (command.Count is < 1 or > PlayerCommand.MaxCarriersPerCommand)
                    return CommandOutcome.InvalidCount;
                if (!_map.Contains(command.Tile))
                    return CommandOutcome.OutOfBounds;
                if (!_map.IsPassable(command.Tile))
                    return CommandOutcome.BlockedTile;
                for (var i = 0; i < command.Count; i++)
                    SpawnCarrier(command.Player, command.Tile);
                return CommandOutcome.Accepted;
            }
            case CommandKind.Demolish:
            {
                var building = OwnBuildingAt(command.Player, command.Tile);
                if (building is null)
                    return CommandOutcome.NoBuilding;
                if (!BuildingRules.IsDemolishable(building.Type))
                    return CommandOutcome.NotAllowed;
                // Demolishing a building that is already being demolished still reports Accepted
                // but does not start demolition a second time.
                if (!building.Demolishing)
                    StartDemolition(building);
                return CommandOutcome.Accepted;
            }
            case CommandKind.Survey:
            {
                var from = command.Tile;
                if (!_map.Contains(from))
                    return CommandOutcome.OutOfBounds;
                return TrySendGeologist(command.Player, from)
                    ? CommandOutcome.Accepted
                    : CommandOutcome.NoGeologist;
            }
            case CommandKind.SetPriority:
            {
                var building = OwnBuildingAt(command.Player, command.Tile);
                // Priority applies only to construction sites; Count 1 sets it and 0 clears it.
                if (building is not { IsSite: true })
                    return CommandOutcome.NoBuilding;
                if (command.Count is not (0 or 1))
                    return CommandOutcome.InvalidCount;
                building.Priority = command.Count == 1;
                MarkChanged(building);
                return CommandOutcome.Accepted;
            }
            case CommandKind.SetActive:
            {
                // A site being demolished cannot be paused.
                var building = OwnBuildingAt(command.Player, command.Tile);
                // A site can be paused only if it could be demolished and is not being demolished
                // now, while a finished building needs CanBeStopped; either refusal is reported as
                // NoBuilding. Count 0 stops the building and 1 resumes it.
                if (building is null || !(building.IsSite
                        ? BuildingRules.IsDemolishable(building.Type) && !building.Demolishing
                        : BuildingRules.CanBeStopped(building.Type)))
                    return CommandOutcome.NoBuilding;
                if (command.Count is not (0 or 1))
                    return CommandOutcome.InvalidCount;
                building.Stopped = command.Count == 0;
                MarkChanged(building);
                return CommandOutcome.Accepted;
            }
            case CommandKind.MoveSoldiers:
            {
                var tile = command.Tile;
                if (!_map.Contains(tile))
                    return CommandOutcome.OutOfBounds;
                // Soldiers and other settlers are gathered separately from the same id list; the
                // command is refused only when neither group has anyone the player may order.
                var soldiers = OrderableSoldiers(command.Player, command.SettlerIds);
                var others = OrderableOthers(command.Player, command.SettlerIds);
                if (soldiers.Count == 0 && others.Count == 0)
                    return CommandOutcome.NotAllowed;
                // The tower the marker stands on, if that is what they were sent to.
                Building? tower;
                {
                    // _footprintAt stores a building index plus one, with 0 for an empty tile, so
                    // subtracting one gives -1 when nothing stands there.
                    var index = _footprintAt[_map.IndexOf(tile)] - 1;
                    tower = index >= 0 && _buildings[index] is { Player: var p, IsSite: false,
                               Removed: false } b && p == command.Player
                            && MilitaryRules.IsMilitary(b.Type)
                            ? b
                            : null;
                }
                // One enumerator of formation spots is shared by both loops, so every settler that
                // takes a spot gets a different one. Around an own tower only spots passing the
                // tower's ClaimFree are offered. Once the spots run out, the remaining settlers
                // are left where they are.
                using (var places = (tower is null
                    ? FormationSpots(tile)
                    : FormationSpots(tower.Tile).Where(tower.ClaimFree)).GetEnumerator())
                {
                    foreach (var index in soldiers)
                    {
                        // A soldier already housed in the target tower is skipped without using up
                        // a spot.
                        if (tower is not null && _settlers[index].Home == tower.Id)
                            continue;
                        if (!places.MoveNext())
                            break;
                        // LeftTower stores the home id plus one, keeping 0 free to mean no tower;
                        // it is reset to 0 below when the soldier is being sent to a tower.
                        if (_settlers[index].Home >= 0)
                            _settlers[index].LeftTower = _settlers[index].Home + 1;
                        StepOut(index);
                        _settlers[index].Assault = -1;
                        Order(index, ref _settlers[index], places.Current,
                            SettlerTask.ToPosition);
                        if (tower is not null)
                        {
                            _settlers[index].Field = false;
                            _settlers[index].LeftTower = 0;
                        }
                    }
                    foreach (var index in others)
                    {
                        ref var s = ref _settlers[index];
                        // Pioneers first try SendPioneer, and ferries and warships sail to the
                        // tile; none of these take a formation spot. A pioneer that SendPioneer
                        // turns down falls through to the ordinary walk.
                        if (s.Kind == SettlerKind.Pioneer && SendPioneer(index, ref s, command.Tile))
                            continue;
                        if (s.Kind is SettlerKind.Ferry or SettlerKind.Warship)
                        {
                            ClearWarshipOrders(ref s);
                            SailFerry(index, tile);
                            continue;
                        }
                        // A scout spying where he was sent to is called back to where he started.
                        if (s.Kind == SettlerKind.Scout && s.Task == SettlerTask.Outpost &&
                            s.State == SettlerState.Working && tile == s.Tile)
                        {
                            s.Spying = false;
                            s.HasPendingWalk = true;
                            s.PendingGoal = s.ScoutFrom;
                            s.PendingTask = SettlerTask.ScoutHome;
                            continue;
                        }
                        if (!places.MoveNext())
                            break;
                        var task = s.Kind == SettlerKind.Scout ? SettlerTask.ToScout : SettlerTask.ToPosition;
                        s.Surveying = false;
                        s.Pioneering = false;
                        // A settler already walking, or a geologist, scout or pioneer busy
                        // working, gets the goal as a pending walk and is not redirected
                        // immediately.
                        if (s.State == SettlerState.Walking ||
                            (s.Kind is SettlerKind.Geologist or SettlerKind.Scout or SettlerKind.Pioneer
                             && s.State == SettlerState.Working))
                        {
                            s.HasPendingWalk = true;
                            s.PendingGoal = places.Current;
                            s.PendingTask = task;
                        }
                        else if (!TryStartWalk(index, ref s, places.Current, task, 0))
                        {
                            s.Task = task;
                            Arrive(index, ref s);
                        }
                    }
                }
                return CommandOutcome.Accepted;
            }
            case CommandKind.AttackBuilding:
            {
                var tile = command.Tile;
                // _buildingAt also holds an index plus one, so a value of 0 or below means there
                // is no building on the tile.
                if (!_map.Contains(tile) || _buildingAt[_map.IndexOf(tile)] <= 0)
                    return CommandOutcome.NoBuilding;
                var target = _buildings[_buildingAt[_map.IndexOf(tile)] - 1];
                // Only finished military buildings of another player can be targeted; anything
                // else counts as NoBuilding.
                if (target.Player == command.Player || target.IsSite ||
                    !MilitaryRules.IsMilitary(target.Type))
                    return CommandOutcome.NoBuilding;
                if (!AtWar(command.Player, target.Player))
                    return CommandOutcome.NotAtWar;

                var soldiers = OrderableSoldiers(command.Player, command.SettlerIds);
                // Bombard is the left operand, so it always runs first; the command succeeds if
                // either the bombardment went ahead or at least one soldier can be sent.
                if (!Bombard(command.Player, command.SettlerIds, target) && soldiers.Count == 0)
                    return CommandOutcome.NotAllowed;
                // Each soldier takes one formation spot around the target, and any soldiers beyond
                // the number of spots stay behind.
                using (var spots = FormationSpots(target.Tile).GetEnumerator())
                    foreach (var index in soldiers)
                    {
                        if (!spots.MoveNext())
                            break;
                        StepOut(index);
                        ref var s = ref _settlers[index];
                        s.Assault = target.Id;
                        s.Foe = -1;
                        Order(index, ref s, spots.Current, SettlerTask.ToAssault);
                    }
                return CommandOutcome.Accepted;
            }
            case CommandKind.CastSpell:
            {
                // Count carries the spell as an index from 0 to SpellRules.Count - 1.
                if (command.Count is < 0 or >= SpellRules.Count)
                    return CommandOutcome.UnknownCommand;
                var spell = (Spell)(byte)command.Count;
                if (!SpellRules.IsCast(spell) ||
                    SpellRules.FactionOf(spell) != _factions[command.Player])
                    return CommandOutcome.NotAllowed;
                if (!_map.Contains(command.Tile))
                    return CommandOutcome.OutOfBounds;
                var selected = command.SettlerIds;
                int priest;
                // The list pattern matches exactly one id, so the command must name a single
                // priest whose index is non-negative and below _settlerCount.
                if (selected is not [>= 0 and var index0] || index0 >= _settlerCount)
                    return CommandOutcome.NotAllowed;
                {
                    priest = index0;
                    ref var p = ref _settlers[priest];
                    if (p.Player != command.Player || p.Kind != SettlerKind.Priest ||
                        p.State != SettlerState.Idle)
                        return CommandOutcome.NotAllowed;
                    // Mana is only compared here, not taken; casting starts once the priest reaches
                    // the spot within 12.
                    if (_mana[command.Player] < SpellCost(command.Player, spell))
                        return CommandOutcome.NotEnoughMana;
                    p.Casting = spell;
                    p.CastAt = command.Tile;
                    // The walk only needs to end within SpellRules.CastReach of the target; if no
                    // walk can start, the command reports BlockedTile, but Casting and CastAt have
                    // already been written to the priest.
                    return TryStartWalk(priest, ref p, command.Tile, SettlerTask.ToCast, SpellRules.CastReach)
                        ? CommandOutcome.Accepted
                        : CommandOutcome.BlockedTile;
                }
            }
            case CommandKind.SendScout:
            {
                // An idle carrier nearest the goal becomes the scout; one scout at a time.
                var to = command.Tile;
                if (!_map.Contains(to))
                    return CommandOutcome.OutOfBounds;
                var region = _regions.RegionOf(to);
                // Region 0 marks a tile outside any walkable region, so no carrier could reach it.
                if (region == 0)
                    return CommandOutcome.BlockedTile;
                if (Tick < _scoutReady[command.Player])
                    return CommandOutcome.NotReady;
                // The search has no distance limit but is restricted to the goal's region, so only
                // carriers that can walk there are chosen; the chosen one is removed from the idle
                // set before becoming a scout.
                var spyer = _idleCarriers[command.Player]
                    .FindNearest(to, int.MaxValue, _regions, region);
                if (spyer < 0)
                    return CommandOutcome.NoCarrier;
                ref var s = ref _settlers[spyer];
                _idleCarriers[command.Player].Remove(spyer);
                s.Kind = SettlerKind.Scout;
                s.Hp = MilitaryRules.ScoutHp;
                s.ScoutFrom = s.Tile;
                // Count 1 sends the scout to spy; any other value just scouts.
                s.Spying = command.Count == 1;
                _events.Add(new WorldEvent
                {
                    Kind = WorldEventKind.SettlerAssigned,
                    Entity = spyer,
                    Tile = s.Tile,
                    SettlerKind = s.Kind,
                    Home = -1,
                });
                // The cooldown is set before the walk is tried, so it still applies when no walk
                // starts and ScoutDone ends the trip at once.
                _scoutReady[command.Player] = Tick + Rules.ScoutCooldownTicks;
                _events.Add(new WorldEvent
                {
                    Kind = WorldEventKind.ScoutSent, Entity = -1,
                    Player = command.Player,
                    Amount = _scoutReady[command.Player],
                });
                if (!TryStartWalk(spyer, ref s, to, SettlerTask.ToScout, 0))
                    ScoutDone(spyer, ref s);
                return CommandOutcome.Accepted;
            }
            case CommandKind.MakePioneers:
            {
                return MakePioneers(command.Player, command.Tile, command.Count);
            }
            case CommandKind.DismissPioneers:
            {
                var any = false;
                // Distinct makes a repeated id dismiss a pioneer only once; ids that are out of
                // range, dead, not pioneers or owned by another player are skipped silently, and
                // the command fails only if nothing was dismissed.
                foreach (var index in command.SettlerIds.Distinct())
                {
                    if (index < 0 || index >= _settlerCount ||
                        _settlers[index] is not { Kind: SettlerKind.Pioneer, Dead: false } pioneer ||
                        pioneer.Player != command.Player)
                        continue;
                    DismissPioneer(index, ref _settlers[index]);
                    any = true;
                }
                return any ? CommandOutcome.Accepted : CommandOutcome.NotAllowed;
            }
            case CommandKind.ProposeDiplomacy:
            {
                // The relation asked for rides in the first id.
                if (!IsOtherPlayer(command.Player, command.Count) ||
                    command.SettlerIds is not [var relation, ..] ||
                    !Enum.IsDefined((Relation)(byte)relation) || (byte)relation == 0)
                    return CommandOutcome.InvalidCount;
                return Propose(command.Player, command.Count, (Relation)(byte)relation);
            }
            case CommandKind.AnswerDiplomacy:
            {
                // The answer rides in the first id: 1 accepts, 0 declines.
                if (!IsOtherPlayer(command.Player, command.Count) ||
                    command.SettlerIds is not [(0 or 1) and var answer, ..])
                    return CommandOutcome.InvalidCount;
                var from = command.Count;
                var to = command.Player;
                // Only the first pending proposal from that player to the caller is answered; it
                // is removed and DiplomacyChanged runs whether the answer is yes or no.
                var index = _proposals.FindIndex(p => p.From == from && p.To == to);
                if (index < 0)
                    return CommandOutcome.NoProposal;
                var proposal = _proposals[index];
                _proposals.RemoveAt(index);
                if (answer == 1)
                    SetRelation(proposal.From, proposal.To, proposal.Relation);
                DiplomacyChanged();
                return CommandOutcome.Accepted;
            }
            case CommandKind.DeclareWar:
            {
                if (!IsOtherPlayer(command.Player, command.Count))
                    return CommandOutcome.InvalidCount;
                // War is not set directly; it goes through Propose like any other relation.
                return Propose(command.Player, command.Count, Relation.War);
            }
            case CommandKind.PostOffer:
                return PostOffer(in command);
            case CommandKind.CancelAgreement:
                return CancelAgreement(command.Player, command.Count);
            case CommandKind.AcceptOffer:
                return AcceptOffer(command.Player, command.Count);
            case CommandKind.ExpandPost:
                return ExpandPost(command.Player, command.Tile, command.BuildingType);
            case CommandKind.SetGuards:
                return SetGuards(command.Player, command.Tile, command.Count);
            case CommandKind.SetWorkArea:
            {
                // The new centre rides in the ids as (q, r); none resets it.
                var building = OwnBuildingAt(command.Player, command.Tile);
                // The tile must be the building's own tile and not just any tile where
                // OwnBuildingAt finds it.
                if (building is null || building.Tile != command.Tile)
                    return CommandOutcome.NoBuilding;
                if (!WorkAreas.Movable(building.Type))
                    return CommandOutcome.NotAllowed;
                HexCoord? center = null;
                // Exactly two ids give the new centre, and no ids reset it; any other number of
                // ids is InvalidCount.
                if (command.SettlerIds is [var q, var r])
                {
                    center = new HexCoord(q, r);
                    if (!_map.Contains(center.Value))
                        return CommandOutcome.OutOfBounds;
                    if (HexCoord.Distance(center.Value, building.Tile) > WorkAreas.MaxMove)
                        return CommandOutcome.InvalidCount;
                }
                else if (command.SettlerIds.Length != 0)
                    return CommandOutcome.InvalidCount;
                var defaultCenter = WorkAreas.Center(building.Type, building.Faction,
                    building.Tile, null, building.Turn);
                // A centre equal to the type's default is stored as null, so a building moved back
                // to its default position looks the same as one that was never moved.
                building.WorkCenter = center == defaultCenter ? null : center;
                MarkChanged(building);
                return CommandOutcome.Accepted;
            }
            case CommandKind.SetGarrison:
            {
                var building = OwnBuildingAt(command.Player, command.Tile);
                if (building is null || building.Tile != command.Tile ||
                    !MilitaryRules.IsMilitary(building.Type) || building.Demolishing)
                    return CommandOutcome.NoBuilding;
                var garrison = MilitaryRules.Garrison(building.Type);
                // The two ids are the wanted counts for the two parts of the garrison, each
                // bounded by its maximum, and together they must be at least one. For a garrison
                // of (3, 2), ids [3, 2] store null, [1, 0] store (1, 0), and [0, 0] is rejected.
                if (command.SettlerIds is not [var first, var second] ||
                    first < 0 || second < 0 ||
                    first > garrison.Item1 || second > garrison.Item2 ||
                    first + second < 1)
                    return CommandOutcome.InvalidCount;
                building.GarrisonTarget = first == garrison.Item1 && second == garrison.Item2
                    ? null
                    : (first, second);
                // LeaveOverTarget runs after every change to the target, including a reset to the
                // full garrison.
                LeaveOverTarget(building);
                MarkChanged(building);
                return CommandOutcome.Accepted;
            }
            case CommandKind.BuildBoat:
                return OrderBoat(command);
            case CommandKind.AttackUnit:
                return AttackUnit(command);
            case CommandKind.Patrol:
                return Patrol(command);
            case CommandKind.LoadFerry:
                return LoadFerry(command);
            case CommandKind.UnloadFerry:
                return UnloadFerry(command);
            case CommandKind.StartExpedition:
                return StartExpedition(command);
            case CommandKind.SetRecruitRank:
            {
                var building = OwnBuildingAt(command.Player, command.Tile);
                // Only a finished Barracks takes a recruit rank, which must lie in 1 to
                // MilitaryRules.MaxRank.
                if (building is not { IsSite: false, Type: BuildingType.Barracks })
                    return CommandOutcome.NoBuilding;
                if (command.Count is < 1 or > MilitaryRules.MaxRank)
                    return CommandOutcome.InvalidCount;
                building.RecruitRank = command.Count;
                MarkChanged(building);
                return CommandOutcome.Accepted;
            }
            case CommandKind.QueueOrder:
            {
                // OrderSlot returning null means the player has no order queue for this building
                // type.
                if (OrderSlot(command.Player, command.BuildingType) is not { } slot)
                    return CommandOutcome.NotAllowed;
                var orders = _orders[slot];
                // Count is the good to queue; it must be one of the building type's outputs, the
                // faction must be able to make it, and the queue must hold fewer than
                // Rules.OrderQueueCap entries.
                if (command.Count is < 0 or >= Rules.GoodCount ||
                    !ProductionRules.For(command.BuildingType).Outputs.Contains((Good)(byte)command.Count) ||
                    !FactionRules.CanMake((Good)(byte)command.Count, _factions[command.Player]) ||
                    orders.Count >= Rules.OrderQueueCap)
                    return CommandOutcome.InvalidCount;
                orders.Add((Good)(byte)command.Count);
                OrdersChanged(command.Player, command.BuildingType);
                return CommandOutcome.Accepted;
            }
            case CommandKind.CancelOrder:
            {
                if (OrderSlot(command.Player, command.BuildingType) is not { } slot)
                    return CommandOutcome.NotAllowed;
                var orders = _orders[slot];
                // Count is the position in the queue to remove, counted from 0.
                if (command.Count < 0 || command.Count >= orders.Count)
                    return CommandOutcome.InvalidCount;
                orders.RemoveAt(command.Count);
                OrdersChanged(command.Player, command.BuildingType);
                return CommandOutcome.Accepted;
            }
            case CommandKind.SetOrderMode:
            {
                if (OrderSlot(command.Player, command.BuildingType) is not { } slot)
                    return CommandOutcome.NotAllowed;
                if (command.Count is not (0 or 1))
                    return CommandOutcome.InvalidCount;
                // OrdersChanged is raised only when the mode actually flips; setting the mode it
                // already has still reports Accepted.
                if (_ordersAuto[slot] != (command.Count == 1))
                {
                    _ordersAuto[slot] = command.Count == 1;
                    OrdersChanged(command.Player, command.BuildingType);
                }
                return CommandOutcome.Accepted;
            }
        }
        // Any kind without a case above falls through to UnknownCommand.
        return CommandOutcome.UnknownCommand;
    }

    /// <summary>
    /// Returns null when the tile is off the map, no building is registered there, or the building
    /// belongs to another player; _buildingAt holds the building index plus one.
    /// </summary>
    private Building? OwnBuildingAt(int player, HexCoord tile)
    {
        if (!_map.Contains(tile))
            return null;
        var at = _buildingAt[_map.IndexOf(tile)];
        if (at <= 0)
            return null;
        var building = _buildings[at - 1];
        return building.Player == player ? building : null;
    }

    /// <summary>
    /// Casting to uint turns a negative player into a very large number, so a single comparison
    /// rejects both negatives and values of PlayerCount or more; for example, -1 becomes
    /// 4294967295.
    /// </summary>
    private CommandOutcome CheckPlayer(int player) =>
        (uint)player < (uint)PlayerCount ? CommandOutcome.Accepted : CommandOutcome.UnknownPlayer;
}
