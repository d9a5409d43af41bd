using System.Linq;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core.Bots;

/// <summary>
/// A bot playing a real game. It looks at the world through <see cref="GameClient"/> and issues
/// commands back the same way a player at the keyboard would.
/// </summary>
public sealed partial class AiPlayer : IBot
{
    private int Facing(ClientWorld world, BuildingType type, HexCoord tile)
    {
        var recipe = ProductionRules.For(type);

        // A building that tends the land around it, a military school and a mine keep the first way.
        if (recipe?.Style is WorkStyle.Plant or WorkStyle.Farm || type == BuildingType.Barracks
            || BuildingRules.IsMine(type)) return 0;

        // Otherwise it faces the nearest building of ours that feeds it or that it feeds.
        HexCoord? factory = null;
        if (recipe is not null)
        {
            var best = int.MaxValue;

            // Buildings are ordered by Id so that a tie in distance is settled the same way every
            // time.
            foreach (var mine in world.Buildings.Values.OrderBy(b => b.Id))
            {
                // Our own tile is skipped so that a building being replaced never faces itself.
                // Demolishing buildings are skipped too, since they will not stay.
                if (mine.Player != world.PlayerId || mine.Demolishing || mine.Tile == tile) continue;

                var other = ProductionRules.For(mine.Type);
                if (other is null) continue;

                // The link counts either way: the other building makes one of our inputs, or we
                // make one of its inputs.
                var feeds = other.Outputs.Any(made => recipe.Inputs.Any(used => used.Good == made))
                    || recipe.Outputs.Any(made => other.Inputs.Any(used => used.Good == made));

                var distance = HexCoord.Distance(tile, mine.Tile);
                // Only a strictly nearer partner replaces the current one. Since buildings are
                // visited by Id, the lowest Id wins a tie, and the choice stays the same from pass
                // to pass.
                if (!feeds || distance >= best) continue;

                best = distance;
                factory = mine.Tile;
            }
        }

        if (factory is not { } target)
        {
            // With none, it faces the middle of our other military buildings, or the first way if there are none.
            float sx = 0, sy = 0;
            var military = 0;

            foreach (var building in world.Buildings.Values)
            {
                if (building.Player != world.PlayerId || building.Demolishing
                    || !MilitaryRules.IsMilitary(building.Type) || building.Tile == tile) continue;

                var (cx, cy) = HexLayout.Center(building.Tile);
                sx += cx;
                sy += cy;
                military++;
            }

            var (x, y) = HexLayout.Center(tile);
            // The vector runs from this tile towards the average centre of our military buildings.
            // It is left at zero when there are none, so nothing is divided by zero.
            var (wx, wy) = military > 0 ? (sx / military - x, sy / military - y) : (0f, 0f);
            // A direction shorter than one unit is too short to trust, so the first way is kept.
            // This also covers the building standing at the centre of our military buildings.
            if (military is 0 || wx * wx + wy * wy < 1f) return 0;

            return Facing(world, type, tile, wx, wy);
        }

        var (fx, fy) = HexLayout.Center(tile);
        var (tx, ty) = HexLayout.Center(target);

        return Facing(world, type, tile, tx - fx, ty - fy);
    }

    /// <summary>
    /// The way whose front points furthest along the given direction, among the ways the building can
    /// be put up, levelled easily and kept clear of the buildings still waiting to appear.
    /// </summary>
    private int Facing(ClientWorld world, BuildingType type, HexCoord tile, float wayX, float wayY)
    {
        var best = 0;
        var bestScore = float.NegativeInfinity;

        for (var turn = 0; turn < HexCoord.Turns; turn++)
        {
            // The direction of the building's front for this way.
            var (fx, fy) = HexLayout.Center(HexDirections.Offset(WorkAreas.Front(type, world.Faction, turn)));
            // The front offset is measured from the centre of the origin tile, so the score
            // depends only on direction, not on where the building stands.
            var (bx, by) = HexLayout.Center(new HexCoord(0, 0));

            var score = (fx - bx) * wayX + (fy - by) * wayY;
            // Candidates no better than the best so far are dropped before the costlier build and
            // levelling checks. On a tie the lower turn wins, since the score must be strictly
            // greater.
            if (score <= bestScore || !world.CanBuildAt(tile, type, turn)
                || !Levelling.IsEasy(world.Map, type, world.Faction, tile, turn)) continue;

            // A way whose footprint overlaps a building already asked for is not taken.
            if (_pending.Any(p => BuildingRules.FootprintsOverlap(
                    p.Value.Type, world.Faction, p.Value.Tile, type, world.Faction, tile,
                    _pendingTurn.GetValueOrDefault(p.Key), turn))) continue;

            (bestScore, best) = (score, turn);
        }

        // When no way passes every check this is still 0, the first way, even if that way fails
        // them too.
        return best;
    }

    /// <summary>Asks for a building, faced the best way, and remembers what was asked for.</summary>
    private void Place(BuildingType type, HexCoord tile)
    {
        var facing = Facing(_client.World, type, tile);
        var command = _client.PlaceBuilding(type, tile, facing);
        _pending[command.Sequence] = (type, tile);
        // A turn is only stored when it is not 0. Readers use GetValueOrDefault, so a missing
        // entry means the first way.
        if (facing is not 0) _pendingTurn[command.Sequence] = facing;
        LastDecision = $"placing {type} at {tile}";
        History.Add($"{_client.World.Tick / TicksPerSecond / 60}m {type} {tile}");
    }

    /// <summary>Rests the foresters while the land is overgrown, and sets them working again once it is not.</summary>
    private void RestForesters(View view, bool overgrown)
    {
        foreach (var site in view.OwnBuildings(BuildingType.Forester))
        {
            // A forester is only told to change when its state differs from the wanted one, so no
            // command is sent on every pass.
            if (!site.IsSite && site.Stopped != overgrown) _client.SetActive(site.Tile, !overgrown);
        }
    }

    /// <summary>Rests smelteries while smelted iron piles up, and sets them working again once it is nearly gone.</summary>
    private void RestSmelters(View view)
    {
        var ready = view.Stock(Good.Iron);

        foreach (var smeltery in view.OwnBuildings(BuildingType.IronSmelter))
        {
            if (smeltery.IsSite) continue;
            // The stop and restart levels differ (4 and 1), so a smeltery does not flip on and off
            // when the iron stock hovers around one value. Passing Stopped to SetActive turns a
            // stopped smeltery on and a running one off.
            if (smeltery.Stopped ? ready <= IronLow : ready >= IronGlut) _client.SetActive(smeltery.Tile, smeltery.Stopped);
        }
    }

    /// <summary>How far each tile within 140 of <paramref name="goal"/> is from it on foot, breadth-first from it.</summary>
    private static Dictionary<HexCoord, int> WalkSteps(HexMap map, HexCoord goal)
    {
        var steps = new Dictionary<HexCoord, int> { [goal] = 0 };
        var queue = new Queue<HexCoord>([goal]);

        while (queue.TryDequeue(out var here))
        {
            foreach (var direction in HexDirections.All)
            {
                var next = here.Neighbor(direction);
                // The 140-tile cap keeps the breadth-first search bounded on large maps. Tiles
                // beyond it are left out of the result, not given a large value.
                if (!map.Contains(next) || HexCoord.Distance(goal, next) > 140
                    || steps.ContainsKey(next) || !WalkTiming.CanStep(map, next, here)) continue;

                // Breadth-first order means the first time a tile is reached is its fewest steps,
                // so a tile is never revisited.
                steps[next] = steps[here] + 1;
                queue.Enqueue(next);
            }
        }

        return steps;
    }

    /// <summary>
    /// Soldiers that can be dispatched now — the free ones in the reserve, plus, for a requirement
    /// that must be met, the spare ones.
    /// </summary>
    private int ToMan(View view, bool forNeed) =>
        view.FreeGuardIds.Count(id => !_committed.Contains(id) && !_moved.Contains(id))
        + (forNeed ? view.Spares.Count(s => !_committed.Contains(s.Id)) : 0);

    /// <summary>
    /// A place for another tower with room for it to claim fresh land, near the target when there is
    /// one. It reports why there isn't one, so the log says what the bot is waiting on.
    /// </summary>
    private (HexCoord Tile, BuildingType Type)? TowerSpot(View view, HexCoord? target, bool explore = false, bool noBarracks = false)
    {
        // The spare soldiers count too when the tower is needed, but never when only exploring.
        var demand = ToMan(view, (target is not null || noBarracks) && !explore);
        // A new tower needs more free soldiers than there are towers already waiting for one. For
        // example, 3 free soldiers and 3 unmanned towers give no tower.
        if (view.Towers >= _profile.Towers || demand <= view.UnmannedTowers)
        {
            _towerWhy = $"no soldier to man another tower ({demand} free, {view.UnmannedTowers} unmanned, {view.Towers} towers)";
            LastDecision = _towerWhy;
            return null;
        }

        // Without a target, or only exploring, the soldiers it keeps are not spent.
        var guards = ToMan(view, false) - view.UnmannedTowers;
        // The Keep soldiers are only held back when there is no fight to win. A real target may
        // draw the army below Keep.
        if ((target is null || explore) && guards <= _profile.Keep)
        {
            _towerWhy = $"keeping its army together ({guards} free, {_profile.Keep} kept)";
            LastDecision = _towerWhy;
            return null;
        }

        // One at a time — wait until the last tower has its soldier.
        if (view.UnmannedTowers > 0)
        {
            _towerWhy = "waiting for the last tower to be manned";
            LastDecision = _towerWhy;
            return null;
        }

        // Unlike the checks above, this one leaves LastDecision alone and only records the reason
        // in _towerWhy.
        if (!view.CanAfford(BuildingType.SmallTower))
        {
            _towerWhy = "saving up for a tower";
            return null;
        }

        // This is the reason given if no spot survives the loop below. Any early return after this
        // point leaves it in place.
        _towerWhy = NoTowerSpot;
        var claim = BuildingRules.ClaimRadius(BuildingType.SmallTower);
        // A mountain target only counts when it carries no marker. A mountain tower must then
        // reach at least MinFreshMountain unowned mountain tiles.
        var mountain = target is { } peak && !explore && view.World.Map[peak] == Terrain.Mountain
            && !view.World.Markers.ContainsKey(peak);
        // Walking distance from the target, for a target on land that is not only explored.
        var walk = target is { } aim && !explore && !mountain ? WalkSteps(view.World.Map, aim) : null;

        HexCoord? best = null;
        var bestScore = int.MinValue;

        foreach (var spot in view.OwnTiles)
        {
            // A spot inside the claim of any of our military buildings is skipped, so each new
            // tower reaches past the land already held.
            if (view.Military.Any(t => HexCoord.Distance(t, spot) <= claim) || !Fits(view, BuildingType.SmallTower, spot))
                continue;

            var fresh = 0;
            var high = 0;
            foreach (var tile in Spots.Ring(spot, claim))
            {
                // Only passable, unowned tiles on the map count as fresh land.
                if (!view.World.Map.Contains(tile) || view.World.OwnerOf(tile) >= 0 || !view.World.Map.IsPassable(tile))
                    continue;
                fresh++;
                if (view.World.Map[tile] == Terrain.Mountain) high++;
            }
            if (mountain && high < MinFreshMountain) continue;
            // The score depends on the case. With no target it is fresh land only. When exploring
            // it is fresh land minus 2 per tile of straight distance to the target. Otherwise each
            // walking step costs 50, which outweighs the fresh land, and taking the target in adds
            // TakesInBonus.
            var score = target is not { } goal
                ? fresh
                : explore ? fresh - 2 * HexCoord.Distance(spot, goal)
                : -Walk(walk, view.World.Map, spot, goal) * 50 + fresh + (Takes(walk, view.World.Map, spot, goal) ? TakesInBonus : 0);
            if (score > bestScore) (bestScore, best) = (score, spot);
        }

        // The fresh-land minimum only applies when there is no real target. An attack tower may
        // claim little new land.
        if (best is null || (target is null || explore) && Fresh(view, best.Value, claim) < MinFreshLand)
            return null;

        if (explore) return (best.Value, TowerFor(view, best.Value));

        // When the best spot is far from the target and a fortress can be afforded, a fortress on a
        // spot close enough to the target is taken instead.
        var fortressClaim = BuildingRules.ClaimRadius(BuildingType.LargeTower);
        // A fortress is tried when the best watchtower spot lies more than claim - 2 from the
        // target.
        if (target is not null && HexCoord.Distance(best.Value, target.Value) > claim - 2
            && view.CanAfford(BuildingType.LargeTower))
        {
            HexCoord? fortressSpot = null;
            var close = int.MaxValue;
            foreach (var spot in view.OwnTiles)
            {
                // The test is strictly nearer, so the first spot in OwnTiles order wins a tie in
                // distance.
                if (HexCoord.Distance(spot, target.Value) >= close
                    || view.Military.Any(t => HexCoord.Distance(t, spot) <= claim)
                    || !Fits(view, BuildingType.LargeTower, spot)) continue;
                fortressSpot = spot;
                close = HexCoord.Distance(spot, target.Value);
            }

            // The nearest fortress spot must be within the fortress claim minus 4 of the target,
            // otherwise the watchtower spot is kept.
            if (fortressSpot is { } tile && close <= fortressClaim - 4)
                return (tile, BuildingType.LargeTower);
        }

        if (target is not { } fight) return (best.Value, TowerFor(view, best.Value));

        // A spot that does not take the target in is not worth a tower while one of ours already covers it.
        if (!mountain && !Takes(walk, view.World.Map, best.Value, fight)
            && view.Military.Any(spot => Covers(view.World, spot, fight)))
            return null;

        return (best.Value, TowerFor(view, best.Value));
    }

    /// <summary>Whether there is enough to put the building up with six planks and six stone to spare.</summary>
    private static bool Plenty(View view, BuildingType type)
    {
        var cost = view.World.CostOf(type);
        // Hides need only match the cost, with no spare. Planks and stone must leave 6 of each
        // over.
        return view.Stock(Good.Plank) >= cost.Planks + 6 && view.Stock(Good.Stone) >= cost.Stone + 6
            && view.Stock(Good.Hide) >= cost.Hides;
    }

    private BuildingType TowerFor(View view, HexCoord tile)
    {
        if (!Plenty(view, BuildingType.LargeTower) || !Fits(view, BuildingType.LargeTower, tile))
            return BuildingType.SmallTower;

        return BuildingType.LargeTower;
    }

    /// <summary>
    /// Runs the army — recruiting, defending our land, gathering the reserve at the muster point,
    /// and attacking the weakest rival tower it can reach once it has the soldiers for it.
    /// </summary>
    private void Military(View view)
    {
        var world = view.World;

        // A barracks takes in carriers only while enough of them stand idle.
        var recruiting = view.IdleCarriers >= RecruitWhileIdleCarriers;
        foreach (var tower in view.OwnBuildings(BuildingType.Barracks))
        {
            // Each barracks is only switched when its state disagrees with the wanted one.
            if (!tower.IsSite && tower.Stopped == recruiting) _client.SetActive(tower.Tile, recruiting);
        }

        // With a weapon smith, the barracks raise soldiers of a higher rank.
        if (_profile.Ranks && view.Count(BuildingType.Weaponsmith) > 0)
        {
            foreach (var tower in view.OwnBuildings(BuildingType.Barracks))
            {
                if (!tower.IsSite && tower.RecruitRank < 2) _client.SetRecruitRank(tower.Tile, 2);
            }
        }

        _moved.RemoveWhere(id => !view.Soldiers.ContainsKey(id));
        // A soldier stays committed only while it has no order. Once an order is set, it is
        // released from the set.
        _committed.RemoveWhere(id => { view.Soldiers.TryGetValue(id, out var soldier); return soldier is not null && soldier.TaskAt(world.Tick) != SettlerTask.None; });

        var free = view.FreeSoldierIds.Where(id => !_committed.Contains(id) && !_moved.Contains(id)).ToList();
        var threat = view.EnemySoldiers.FirstOrDefault(tile => world.OwnerOf(tile) == world.PlayerId);

        // A rival seen again close to where it was last seen goes into the log once, not on every pass.
        if (threat != default)
        {
            // After 3360 ticks with no rival seen, the remembered spots are forgotten, so a later
            // incursion is logged again.
            if (world.Tick - _threatTick > 3360) _threats.Clear();
            _threatTick = world.Tick;
            if (!_threats.Any(t => HexCoord.Distance(t, threat) <= 1))
            {
                _threats.Add(threat);
                History.Add($"{world.Tick / TicksPerSecond / 60}m rival soldiers at {threat}");
            }
        }

        Garrisons(view);

        // A rival soldier on our land outranks everything else, including the attack.
        if (threat != default && world.Tick >= _nextDefence && Defenders(view, threat) is { Count: > 0 } defenders)
        {
            _client.MoveSoldiers(defenders, threat);
            _committed.UnionWith(defenders);
            _moved.UnionWith(defenders);
            _nextDefence = world.Tick + DefendEveryTicks;
            LastDecision = $"defending against soldiers at {threat}";
            return;
        }

        // Once the rival has gone, the soldiers sent against it go back to where the reserve is.
        var muster = Muster(view);
        // Only defenders that are free again are recalled, and only once the defence cooldown has
        // run out.
        if (threat == default && world.Tick >= _nextDefence && _moved.Where(free.Contains).ToList() is { Count: > 0 } recalled && muster is { } seat)
        {
            _client.MoveSoldiers(recalled, seat);
            _moved.ExceptWith(recalled);
            LastDecision = $"sending {recalled.Count} defenders back to the reserve";
        }

        // Nothing rival in sight: the reserve goes to the muster point.
        if (threat == default && muster is { } gather)
        {
            // Only now and then, and only while there is a rival tower to face.
            if (view.Enemies.Count > 0 && world.Tick >= _nextMuster)
            {
                _nextMuster = world.Tick + MusterEveryTicks;
                if (view.FreeSoldierIds.Where(id => view.Soldiers.TryGetValue(id, out var soldier)
                        && HexCoord.Distance(soldier.TileAt(world.Map, world.Tick), gather) > MusterRadius).ToList() is { Count: > 0 } sent)
                {
                    _client.MoveSoldiers(sent, gather);
                    LastDecision = $"mustering {sent.Count} soldiers at {gather}";
                    History.Add($"{world.Tick / TicksPerSecond / 60}m musters {sent.Count} at {gather}");
                }
            }
        }

        // These calls discard their results. They run for every known rival tower and player,
        // whether or not an attack follows.
        foreach (var tower in view.Enemies) Defenders(world, tower);

        foreach (var foreigner in view.Enemies.Select(b => b.Player).Distinct()) RivalArmy(world, foreigner);

        if (world.Tick < _profile.FirstAttackTicks || world.Tick < _nextAttack
            || view.Enemies.Count is 0 || view.Finished(BuildingType.Barracks) is 0)
        {
            AttackWhy = $"not yet ({view.Enemies.Count} rival towers known)";
            return;
        }

        var recruits = world.Settlers.Values.Count(s => s.Player == world.PlayerId && SeemsSoldier(s.Kind));
        if (recruits < _profile.Recruits)
        {
            AttackWhy = $"not yet ({recruits} of {_profile.Recruits} recruits)";
            return;
        }

        var rivalStrength = view.Enemies.Select(b => b.Player).Distinct().ToDictionary(p => p, p => RivalArmy(world, p));
        var rivals = Enumerable.Range(0, world.PlayerCount).Count(p => p != world.PlayerId);
        var land = Land(world);
        var ownIsland = land.IslandOf(view.Start);

        // Only a tower on the bot's own island can be reached.
        if (!view.Enemies.Any(b => land.IslandOf(b.Tile) == ownIsland))
        {
            if (_naval == NavalPhase.None) AttackWhy = "no rival tower on its island";
            return;
        }

        var target = view.Enemies
            .Where(b => land.IslandOf(b.Tile) == ownIsland)
            .Select(b => (Building: b, Strength: Garrisoned(world, b)))
            .OrderBy(t => rivalStrength[t.Building.Player])
            .ThenBy(t => t.Building.Player)
            .ThenBy(t => t.Strength)
            .ThenBy(t => HexCoord.Distance(t.Building.Tile, view.Start))
            .ThenBy(t => t.Building.Id)
            .First();

        var army = Defenders(view, target.Building.Tile);
        // The army needs at least the profile size, the target's defenders times the margin plus
        // one, and the target's garrison plus the rival's army plus one. For example, 3 defenders
        // at a margin of 1.5 give ceil(4.5) + 1 = 6.
        var count = Math.Max(_profile.Army, (int)Math.Ceiling(target.Strength * _profile.Margin) + 1);
        count = Math.Max(count, Garrisoned(world, target.Building) + RivalArmy(world, target.Building.Player) + 1);

        if (army.Count < count)
        {
            AttackWhy = $"{army.Count} soldiers against {target.Strength} at {target.Building.Tile} (of {view.Enemies.Count} known): {count} needed";
            return;
        }

        AttackWhy = "";
        // Up to half as many again are sent. For example, a need of 6 sends up to 9.
        army = army.Take(count + count / 2).ToList();

        // At least one ranked soldier goes along; without one there is no attack.
        Func<int, bool> ranked = id => view.Soldiers.TryGetValue(id, out var soldier) && soldier.Rank > 0;
        if (!army.Any(ranked))
        {
            var leader = Defenders(view, target.Building.Tile).FirstOrDefault(ranked, -1);
            if (leader < 0) return;
            // The last soldier is swapped for a ranked one, so the army size stays the same.
            army[^1] = leader;
        }

        _attacks[_client.AttackBuilding(army, target.Building.Tile).Sequence] = target.Building.Id;
        _lastAttackTarget = target.Building.Tile;
        _committed.UnionWith(army);
        _moved.ExceptWith(army);
        // The attack cooldown starts only once an attack is actually sent. An attack that finds no
        // ranked soldier leaves the cooldown unchanged.
        _nextAttack = world.Tick + AttackEveryTicks;
        Attacks++;
        LastDecision = $"attacking the {target.Building.Type} at {target.Building.Tile} with {army.Count}";
        History.Add($"{world.Tick / TicksPerSecond / 60}m attack {target.Building.Type} {target.Building.Tile} with {army.Count} (defenders {target.Strength})");
    }

    /// <summary>Whether a settler counts as a soldier — a soldier by its role, or the plain soldier kind.</summary>
    private static bool SeemsSoldier(SettlerKind kind) => MilitaryRules.IsSoldier(kind) || kind == SettlerKind.Swordsman;

    /// <summary>Our free soldiers not yet committed elsewhere, nearest <paramref name="tile"/> first.</summary>
    private List<int> Defenders(View view, HexCoord tile) =>
        view.FreeSoldierIds.Where(id => !_committed.Contains(id))
            .OrderBy(id => HexCoord.Distance(view.Soldiers[id].TileAt(view.World.Map, view.World.Tick), tile))
            .ThenBy(id => id).ToList();

    /// <summary>The steps on foot from a spot to the target, as walked out from the target; straight when nothing was walked.</summary>
    private static int Walk(Dictionary<HexCoord, int>? walk, HexMap map, HexCoord spot, HexCoord target) =>
        !map.Contains(spot) ? Unwalked : walk is null ? HexCoord.Distance(spot, target) : walk.GetValueOrDefault(spot, Unwalked);

    /// <summary>Whether a tower at the spot takes the target into its claim and can be walked to from it.</summary>
    private static bool Takes(Dictionary<HexCoord, int>? walk, HexMap map, HexCoord spot, HexCoord target) =>
        map.Contains(target) && HexCoord.Distance(spot, target) <= BuildingRules.ClaimRadius(BuildingType.SmallTower)
        && (walk is null || walk.ContainsKey(spot));

    /// <summary>Whether our military building at the spot already holds the target within its claim.</summary>
    private static bool Covers(ClientWorld world, HexCoord spot, HexCoord target) =>
        HexCoord.Distance(spot, target) <= BuildingRules.ClaimRadius(world.BuildingAt(spot)?.Type ?? BuildingType.SmallTower);
}
