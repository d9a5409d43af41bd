/*
 * Runs the bot's attack across water as a small state machine. Each call to NavalAttack advances
 * at most one phase and returns. It musters soldiers at a berth by the dock, loads the ferry, and
 * sails toward a landing by the target while sending nearby knights against it. Then it unloads
 * and orders the landed force to attack. The phase, its start tick and the chosen ferry, force,
 * target and muster tile live in fields that carry over between calls, and a phase held longer
 * than NavalStepTicks is abandoned. Profile.For holds the per-level numbers the plan reads, such
 * as Army, Margin, Recruits and FirstAttackTicks.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Protocol;

namespace Settlings.Client.Core.Bots;

public sealed partial class AiPlayer : IBot
{
    /// <summary>
    /// Meant to be called again on each think; the dock tile is the fallback muster point and every
    /// second scouting destination.
    /// </summary>
    private void NavalAttack(View view, LandMap land, ClientBuilding dock)
    {
        var world = view.World;
        // Soldiers and enemy buildings count as at home or across the water by comparing their
        // island with this one.
        var home = land.IslandOf(view.Start);

        bool Alive(int id) => world.Settlers.ContainsKey(id);
        HexCoord Where(int id)
        {
            var s = world.Settlers[id];
            // A settler housed in a building counts as standing on that building's tile.
            return world.Buildings.GetValueOrDefault(s.Home)?.Tile ?? s.TileAt(world.Map, world.Tick);
        }
        void Enter(NavalPhase phase)
        {
            _naval = phase;
            _navalSince = world.Tick;
        }
        // Lowest-id ferry of this player, or -1 when it has none, through DefaultIfEmpty.
        int Ferry() => world.Settlers.Values
            .Where(s => s.Player == world.PlayerId && s.Kind == SettlerKind.Ferry)
            .OrderBy(s => s.Id).Select(s => s.Id).DefaultIfEmpty(-1).First();

        if (_naval != NavalPhase.None && world.Tick - _navalSince > NavalStepTicks)
        {
            History.Add($"{world.Tick / TicksPerSecond / 60}m gives up an attack by ferry ({_naval})");
            if (_naval is NavalPhase.Loaded or NavalPhase.Sailing && world.Settlers.ContainsKey(_navalFerry))
            { _client.UnloadFerry(_navalFerry); }
            _committed.ExceptWith(_navalForce);
            _naval = NavalPhase.None;
            _nextNaval = world.Tick + NavalEveryTicks;
            return;
        }
        // muster the soldiers at the dock and load the ferry when they are all there, then sail
        // to the target and send the warships in before the soldiers come ashore
        switch (_naval)
        {
            case NavalPhase.None:
            {
                // Nothing starts before the profile's first attack time, the cool-down after the
                // last attempt, or a finished dock.
                if (world.Tick < _nextNaval || world.Tick < _profile.FirstAttackTicks
                    || view.Finished(BuildingType.Dock) == 0) { return; }
                // Counts every master-level soldier on the home island, busy or not, as a
                // readiness gate against Recruits.
                var strong = world.Settlers.Values.Count(s => s.Player == world.PlayerId && MilitaryRules.IsSoldier(s.Kind)
                    && MilitaryRules.Level(s.Rank) >= SoldierTier.Master
                    && land.IslandOf(Where(s.Id)) == home);
                _navalFerry = Ferry();
                if (_navalFerry < 0) { return; }
                // With no enemy known, an idle ferry scouts instead. _looks 0 sails toward
                // LookPoint 0, 1 returns to the dock, 2 sails toward LookPoint 1, and so on.
                if (view.Enemies.Count == 0)
                {
                    if (world.Tick >= _nextLook && Alive(_navalFerry)
                        && world.Settlers[_navalFerry].TaskAt(world.Tick) == SettlerTask.None)
                    {
                        var look = _looks % 2 == 1
                            ? dock.Tile
                            : Landing(world.Map, land, land.WaterOf(Where(_navalFerry)), LookPoint(world.Map, view.Start, _looks / 2));
                        _looks++;
                        _client.MoveSoldiers([_navalFerry], look);
                        _nextLook = world.Tick + LookEveryTicks;
                        History.Add($"{world.Tick / TicksPerSecond / 60}m ferry sent to look about {look}");
                    }
                    return;
                }
                if (strong < _profile.Recruits) { return; }
                // soldiers already over the water attack from where they stand
                foreach (var group in view.FreeSoldierIds
                    .Where(id => land.IslandOf(Where(id)) != home)
                    .GroupBy(id => land.IslandOf(Where(id)))
                    .OrderBy(g => g.Key))
                {
                    var near = view.Enemies.Where(b => land.IslandOf(b.Tile) == group.Key).ToList();
                    if (near.Count == 0) { continue; }
                    var party = group.ToList();
                    var mid = Where(party[0]);
                    var aim = near.OrderBy(b => Defenders(world, b))
                        .ThenBy(b => HexCoord.Distance(b.Tile, mid)).ThenBy(b => b.Id).First();
                    // Needed party is ceil(defenders × Margin) + 1; with 2 defenders and Margin
                    // 1.5 that is ceil(3) + 1 = 4.
                    if (party.Count >= (int)Math.Ceiling(Defenders(world, aim) * _profile.Margin) + 1)
                    {
                        _attacks[_client.AttackBuilding(party, aim.Tile).Sequence] = aim.Id;
                        _committed.UnionWith(party);
                        _lastAttackTarget = aim.Tile;
                        Attacks++;
                        _nextNaval = world.Tick + NavalEveryTicks;
                        History.Add($"{world.Tick / TicksPerSecond / 60}m attack from across the water on {aim.Tile} with {party.Count}");
                        LastDecision = $"attacking {aim.Tile} with {party.Count} already across";
                        return;
                    }
                }
                // The weakest known enemy building on any island, with ties broken by distance
                // from the dock and then by id.
                var nearby = view.Enemies.OrderBy(b => Defenders(world, b))
                    .ThenBy(b => HexCoord.Distance(b.Tile, dock.Tile)).ThenBy(b => b.Id).First();
                // Never fewer than the profile's Army. For Normal (Army 6, Margin 2.0) against 1
                // defender: max(6, ceil(2) + 1) = 6.
                var need = Math.Max(_profile.Army, (int)Math.Ceiling(Defenders(world, nearby) * _profile.Margin) + 1);
                var taking = view.FreeSoldierIds
                    .Where(id => land.IslandOf(Where(id)) == home)
                    .OrderBy(id => HexCoord.Distance(Where(id), dock.Tile)).ThenBy(id => id)
                    .Take(DockRules.FerryCapacity).ToList();
                if (taking.Count < need)
                {
                    AttackWhy = $"by ferry: {taking.Count} soldiers against {Defenders(world, nearby)} at {nearby.Tile}: {need} needed";
                    return;
                }
                _navalForce = taking;
                _navalTarget = nearby.Tile;
                _committed.UnionWith(taking);
                _moved.ExceptWith(taking);
                // Berth 0 of the dock, or the dock tile itself when Berth returns null.
                _navalMuster = DockRules.Berth(world.Map, dock.Tile, world.Faction, 0) ?? dock.Tile;
                _client.MoveSoldiers(taking, _navalMuster); // along the quay to the berth they will sail from
                _nextStragglers = world.Tick + StragglerTicks;
                if (_navalMuster != dock.Tile) { _client.MoveSoldiers([_navalFerry], _navalMuster); } // it collects them as one, but it has to be where they are
                Enter(NavalPhase.Mustering);
                LastDecision = $"mustering {taking.Count} at {dock.Tile} to sail against {nearby.Tile}";
                History.Add($"{world.Tick / TicksPerSecond / 60}m musters {taking.Count} for an attack by ferry on {nearby.Type} {nearby.Tile}");
                return;
            }
            case NavalPhase.Mustering:
            {
                // While the ferry is absent from Settlers the muster just waits; the timeout still
                // runs.
                if (!Alive(_navalFerry)) { AttackWhy = $"mustering for {_navalTarget}: the ferry is under way"; return; }
                var ferryAt = Where(_navalFerry);
                _navalForce.RemoveAll(id => !world.Settlers.ContainsKey(id)); // dead on the way to it
                // Everyone died before boarding, so the plan is dropped through the timeout at the
                // next call.
                if (_navalForce.Count == 0) { _navalSince = int.MinValue / 2; return; }
                // Every StragglerTicks, anyone not on the ferry's tile is sent there again.
                if (world.Tick >= _nextStragglers)
                {
                    var stragglers = _navalForce.Where(id => Where(id) != ferryAt).ToList();
                    if (stragglers.Count > 0) { _client.MoveSoldiers(stragglers, ferryAt); }
                    _nextStragglers = world.Tick + StragglerTicks;
                }
                var here = _navalForce.Count(id => Where(id) == ferryAt);
                // Loading needs three quarters of the living force, in integer division. With 7
                // alive, 21 / 4 = 5 must stand on the ferry's tile; with 1 alive the bar is 0 and
                // it loads at once.
                if (here < _navalForce.Count(world.Settlers.ContainsKey) * 3 / 4)
                {
                    AttackWhy = $"mustering for {_navalTarget}: {here} of {_navalForce.Count(world.Settlers.ContainsKey)} by the ferry at {ferryAt} " +
                        $"(others at {string.Join(", ", _navalForce.Where(world.Settlers.ContainsKey).Select(id => Where(id).ToString()).Take(6))})";
                    return;
                }
                _client.LoadFerry(_navalFerry);
                Enter(NavalPhase.Loaded);
                return;
            }
            case NavalPhase.Loaded:
            {
                // An emptied force just waits here until the phase times out and the cleanup runs.
                if (!_navalForce.Any(world.Settlers.ContainsKey)) { return; } // all of them killed on the way to it
                if (!Alive(_navalFerry)) { return; }
                var target = _navalTarget;
                // The landing is sought on the water body the ferry is on, toward the target tile.
                var landing = Landing(world.Map, land, land.WaterOf(Where(_navalFerry)), target);
                _client.MoveSoldiers([_navalFerry], landing);
                // Escort is every own master-level armoured soldier within 16 tiles of the target.
                // Each is taken off patrol and marked busy for BombardTicks.
                var escort = world.Settlers.Values
                    .Where(s => s.Player == world.PlayerId && MilitaryRules.IsSoldier(s.Kind)
                        && MilitaryRules.Level(s.Rank) >= SoldierTier.Master && IsKnight(s.Rank)
                        && HexCoord.Distance(Where(s.Id), target) < 16)
                    .Select(s => s.Id).OrderBy(id => id).ToList();
                if (escort.Count > 0)
                {
                    _client.AttackBuilding(escort, target);
                    foreach (var id in escort)
                    {
                        _onPatrol.Remove(id); _warshipBusyUntil[id] = world.Tick + BombardTicks;
                    }
                    History.Add($"{world.Tick / TicksPerSecond / 60}m {escort.Count} warships against {target}");
                }
                Enter(NavalPhase.Sailing);
                LastDecision = $"sailing against {target}";
                return;
            }
            case NavalPhase.Sailing:
                // Gives the ferry 14 ticks under way before judging where it is.
                if (world.Tick - _navalSince < 14 || !Alive(_navalFerry)) { return; }
                // A ferry within 4 tiles of the muster berth is taken as having come back instead
                // of arriving, and the plan is dropped.
                if (HexCoord.Distance(Where(_navalFerry), _navalMuster) <= 4) { _navalSince = int.MinValue / 2; return; } // got round and back to where it left
                _client.UnloadFerry(_navalFerry);
                Enter(NavalPhase.Landed);
                return;
            case NavalPhase.Landed:
            {
                // Only survivors attack. An empty list waits here until the phase times out.
                var there = _navalForce.Where(world.Settlers.ContainsKey).ToList();
                if (there.Count == 0) { return; }
                // The attack is recorded under the building found on the target tile now, or -1
                // when none stands there.
                _attacks[_client.AttackBuilding(there, _navalTarget).Sequence] =
                    world.Buildings.Values.FirstOrDefault(b => b.Tile == _navalTarget)?.Id ?? -1;
                _lastAttackTarget = _navalTarget;
                Attacks++;
                History.Add($"{world.Tick / TicksPerSecond / 60}m attack by ferry on {_navalTarget} with {there.Count}");
                LastDecision = $"attacking {_navalTarget} from the sea with {there.Count}";
                // Leaves the phase directly, so the force stays in _committed rather than being
                // released by the timeout cleanup.
                _naval = NavalPhase.None;
                _nextNaval = world.Tick + NavalEveryTicks;
                return;
            }
        }
    }

    private enum NavalPhase { None, Mustering, Loaded, Sailing, Landed }

    /// <summary>The soldier levels told apart: a master has the level barracks train once a weapon smith stands.</summary>
    private static class SoldierTier
    {
        public const int Master = 2;
    }

    /// <summary>A knight is a soldier in armour.</summary>
    private static bool IsKnight(int rank) => MilitaryRules.Armoured(rank);

    private sealed record Want(
        BuildingType Type, int Count,
        Func<View, HexCoord?> Spot,
        int Reserve = 0,
        bool NeedsLand = true,
        bool Blocking = false,
        Func<View, HexCoord?>? Toward = null);

    private sealed partial record Profile(
        int ThinkTicks,
        int MaxSites,
        int Woodcutters,
        bool Mining,
        bool Fishing,
        int Towers,
        int MaxBuildings,
        int Army,
        double Margin,
        int FirstAttackTicks,
        int Recruits,
        bool Ranks,
        bool Scouts,
        bool FullMining = true,
        int Keep = 9)
    {
        /// <summary>
        /// Arguments fill the record's parameters in order. Hard, the default branch for any level
        /// but Easy and Normal, thinks every 28 ticks and first attacks at tick 8400 with Army 4,
        /// Margin 1.5 and 3 recruits. Easy turns off fishing, ranks, scouts and full mining and
        /// keeps 6.
        /// </summary>
        public static Profile For(AiLevel level) => level switch
        {
            AiLevel.Easy => new Profile(140, 1, 3, true, false, 4, 35, 3, 2.0, 33600, 3, false, false, false, Keep: 6),
            AiLevel.Normal => new Profile(56, 2, 4, true, true, 30, 80, 6, 2.0, 25200, 6, false, true, Keep: 9),
            _ => new Profile(28, 2, 4, true, true, 40, 110, 4, 1.5, 8400, 3, true, true, Keep: 9),
        };
    }
}
