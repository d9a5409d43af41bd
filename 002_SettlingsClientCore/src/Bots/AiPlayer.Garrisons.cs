using System.Collections.Immutable;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core.Bots;

public sealed partial class AiPlayer : IBot
{
    public AiPosture Posture { get; private set; }
    public int Attacks { get; private set; }

    /// <summary>The soldiers housed in a building: counted while it is seen, otherwise the last count or a full garrison.</summary>
    private int Garrisoned(ClientWorld world, ClientBuilding building)
    {
        // A sighted count overwrites the remembered one, so a garrison that shrank while watched
        // is believed smaller from then on.
        if (world.VisibleSectors.Contains(Sectors.Of(building.Tile)))
            return _seenGarrisons[building.Id] = world.Settlers.Values.Count(
                s => s.Home == building.Id && MilitaryRules.IsSoldier(s.Kind));
        var (swordsmen, bowmen) = MilitaryRules.Garrison(building.Type);
        // A building never seen counts as fully manned, swordsmen plus bowmen, so the
        // estimate errs toward strength.
        return _seenGarrisons.GetValueOrDefault(building.Id, swordsmen + bowmen);
    }

    /// <summary>What stands behind a building that may no longer be seen: the soldiers in its reach.</summary>
    private int Defenders(ClientWorld world, ClientBuilding building)
    {
        if (!world.VisibleSectors.Contains(Sectors.Of(building.Tile)))
            return _seenDefenders.GetValueOrDefault(
                building.Id, MilitaryRules.Garrison(building.Type) is var g ? g.Swordsmen + g.Bowmen : 0);
        // Soldiers with no home within 16 tiles of the building are added to its garrison; the sum
        // is remembered for when it drops out of sight.
        return _seenDefenders[building.Id] = Garrisoned(world, building) + world.Settlers.Values.Count(s =>
            s.Player == building.Player && s.Home < 0 && SeemsSoldier(s.Kind)
            && HexCoord.Distance(s.TileAt(world.Map, world.Tick), building.Tile) <= GuardRadius);
    }

    /// <summary>
    /// What a rival's army is known to be. Legions are counted while they can be seen and remembered
    /// for a while afterwards: an army does not cease to exist behind the fog on the very day it is
    /// not watched.
    /// </summary>
    private int RivalArmy(ClientWorld world, int rival)
    {
        var sighted = world.Settlers.Values.Count(s =>
            s.Player == rival && s.Home < 0 && SeemsSoldier(s.Kind));
        // The remembered count is replaced when more legions are sighted than remembered, or when
        // the memory is older than ArmyMemoryTicks; a smaller sighting within that time never
        // lowers it.
        if (!_rivalArmy.TryGetValue(rival, out var remembered) || sighted >= remembered.Count
            || world.Tick - remembered.Since > ArmyMemoryTicks)
            _rivalArmy[rival] = remembered = (sighted, world.Tick);
        return remembered.Count;
    }

    /// <summary>
    /// What everyone standing with <paramref name="rival"/> is known to amount to: its towers and
    /// legions, and those of its living allies other than this player.
    /// </summary>
    private int KnownSide(ClientWorld world, int rival)
    {
        var strength = 0;
        for (var member = 0; member < world.PlayerCount; member++)
        {
            // The rival is always counted; an ally counts only while alive and while it is not
            // this player.
            if (member != rival && !(world.Allied(member, rival)
                && world.StatusOf(member) == PlayerStatus.Playing && member != world.PlayerId))
                continue;
            var legions = world.Settlers.Values.Count(s => s.Player == member && s.Home < 0 && SeemsSoldier(s.Kind));
            // The seen legions are taken out and the remembered army put in, so a legion out of
            // sight still counts while remembered.
            strength += AiDealings.Strength(world, member, b => Garrisoned(world, b)) - legions + RivalArmy(world, member);
        }
        return strength;
    }

    private AiPosture ChoosePosture(View view)
        => Level != AiLevel.Easy && view.World.Tick - _threatTick > DefensiveTicks
            ? AiPosture.Offensive : AiPosture.Defensive;

    /// <summary>
    /// Chooses the posture and staffs every own tower: fully at the headquarters and, while defending,
    /// on a threatened border; elsewhere with a single soldier.
    /// </summary>
    private void Garrisons(View view)
    {
        var world = view.World;
        if (world.Tick < _nextGarrisons) return;
        // Garrisons are reviewed at most once every 140 ticks.
        _nextGarrisons = world.Tick + GarrisonEveryTicks;
        Posture = ChoosePosture(view);
        foreach (var building in world.Buildings.Values)
        {
            if (building.Player != world.PlayerId || !MilitaryRules.IsMilitary(building.Type)
                || building.Demolishing) continue;
            // A full garrison goes to the tower on the start tile, and to border towers only while
            // defending; every other tower gets a single soldier.
            var want = Posture == AiPosture.Defensive && OnBorder(view, building.Tile)
                || building.Tile == view.Start
                ? MilitaryRules.Garrison(building.Type) : Minimum(world, building);
            // An order is sent only when the target differs, so an unchanged garrison is not
            // ordered again every round.
            if (building.GarrisonTarget != want)
                _client.SetGarrison(building.Tile, want.Swordsmen, want.Bowmen);
        }
    }

    /// <summary>
    /// The marching point for the field army: the finished muster point nearest the enemy towers,
    /// or the one nearest home when no enemy tower is known.
    /// </summary>
    private static HexCoord? Muster(View view)
    {
        // Only finished, reachable muster points count; with none the army has nowhere to march
        // and null is returned.
        var points = view.Military.Where(m => view.World.BuildingAt(m) is { IsSite: false } b
            && view.Reaches(m)).ToList();
        if (points.Count == 0) return null;
        return view.Enemies.Count == 0
            ? points.MinBy(m => HexCoord.Distance(m, view.Start))
            : points.MinBy(m => view.Enemies.Min(e => HexCoord.Distance(e.Tile, m)));
    }

    private static (int Swordsmen, int Bowmen) Minimum(ClientWorld world, ClientBuilding tower)
    {
        var swordsmen = false;
        var bowmen = false;
        foreach (var soldier in world.Settlers.Values)
        {
            // Only soldiers of this tower whose current task is Garrison are looked at.
            if (soldier.Home != tower.Id || soldier.TaskAt(world.Tick) != SettlerTask.Garrisoned) continue;
            var bowman = soldier.Kind == SettlerKind.Bowman;
            bowmen |= bowman;
            swordsmen |= !bowman;
        }
        // The single soldier kept is a bowman only when the tower holds bowmen and no
        // swordsmen; an empty tower asks for one swordsman.
        return bowmen && !swordsmen ? (0, 1) : (1, 0);
    }

    private bool OnBorder(View view, HexCoord tower)
        => view.Enemies.Any(e => HexCoord.Distance(e.Tile, tower) <= BorderDistance)
            || _threats.Any(t => HexCoord.Distance(t, tower) <= BorderDistance);

    /// <summary>Whether the stock holds a tool for a building's worker beyond those other buildings still need.</summary>
    private bool ToolFor(View view, BuildingType type)
    {
        // Any answer is yes when the worker needs no tool, or when a toolsmith is finished and the
        // weapon industries are not still held back.
        if (ProductionRules.For(type)?.Tool is not { } tool || !(view.Finished(BuildingType.Toolsmith) <= 0
            || _profile.Mining && (Hidden(BuildingType.Weaponsmith) || Hidden(BuildingType.Barracks))))
            return true;
        // Tools kept for the hidden building types are set aside first.
        var needed = Enum.GetValues<BuildingType>().Where(Hidden).Sum(ToolKept);
        // A mining player also keeps one hammer for each missing weapon smithy or barracks, one
        // fishing pole for a missing butcher and one axe for a missing toolsmith, unless the
        // building asking is that one.
        var free = tool switch
        {
            Good.Hammer when _profile.Mining
                => (type != BuildingType.Weaponsmith && view.Count(BuildingType.Weaponsmith) == 0 ? 1 : 0)
                 + (type != BuildingType.Barracks && view.Count(BuildingType.Barracks) == 0 ? 1 : 0),
            Good.FishingPole when _profile.Mining
                => type != Butcher(view) && view.Count(Butcher(view)) == 0 ? 1 : 0,
            Good.Axe when _profile.Mining
                => type != BuildingType.Toolsmith && view.Count(BuildingType.Toolsmith) == 0 ? 1 : 0,
            _ => 0
        };
        // Example: 4 in stock, 1 kept, 1 free leaves 2, which is more than free, so a tool is
        // there.
        return view.Stock(tool) - needed > free;

        // A type is held back while one of ours waits for a tool; each such one keeps a tool of
        // its worker's kind.
        bool Hidden(BuildingType other) => view.OwnBuildings(other).Any(b => b.WaitingForTool);
        int ToolKept(BuildingType other) =>
            ProductionRules.For(other)?.Tool == tool ? view.OwnBuildings(other).Count(b => b.WaitingForTool) : 0;
    }

    /// <summary>The hides kept back for a weapon smithy (which works hides) not yet built, unless it is the one being built or the building costs no hides.</summary>
    private static int HidesKept(View view, BuildingType type)
        => type is BuildingType.Weaponsmith || view.World.CostOf(type).Hides == 0
            ? 0
            : new[] { BuildingType.Weaponsmith }
                .Where(t => view.Count(t) == 0)
                .Sum(t => view.World.CostOf(t).Hides);

    private static BuildingType Butcher(View view) => FactionRules.Own(BuildingType.Slaughterhouse, view.World.Faction);

    /// <summary>Whether a mining player still lacks one of its weapon industries while few towers are left to man.</summary>
    private bool KeepsSoldier(View view)
    {
        if (!_profile.Mining || view.Count(BuildingType.Weaponsmith) > 0
            && view.Count(BuildingType.Barracks) > 0 && view.Count(BuildingType.GoldSmelter) > 0)
            return false;
        // A soldier is kept back only when at most one tower would be left to man once the
        // unmanned ones are taken off.
        return ToMan(view, true) - view.UnmannedTowers <= 1;
    }

    /// <summary>Counts the unowned, passable tiles on the ring of the given radius around a tile.</summary>
    private static int Fresh(View view, HexCoord tile, int claim)
    {
        var available = 0;
        foreach (var spot in Spots.Ring(tile, claim))
            if (view.World.Map.Contains(spot) && view.World.OwnerOf(spot) < 0 && view.World.Map.IsPassable(spot))
                available++;
        return available;
    }

    /// <summary>
    /// Sends an idle geologist to the next spot worth surveying; when none is idle and none works
    /// near it, stops the one farthest from it.
    /// </summary>
    private void Survey(View view)
    {
        if (!_profile.Mining || view.World.Tick < _nextSurvey) return;
        var world = view.World;
        // Surveys are looked at at most once every 280 ticks.
        _nextSurvey = world.Tick + SurveyEveryTicks;
        if (NextToSurvey(view) is not { } aim) return;
        if (view.IdleGeologists > 0)
        {
            _client.Survey(aim);
            // The ring around the aim counts as surveyed from now on.
            foreach (var spot in Spots.Ring(aim, SurveyRadius))
                _surveyed.Add(spot);
            // Ticks are turned into minutes at 14 a second: 1680 ticks log as 2m.
            History.Add($"{world.Tick / TicksPerSecond / 60}m survey {aim}");
            return;
        }

        if (world.Tick < _nextRecall) return;
        var geologists = world.Settlers.Values.Where(g => g.Player == world.PlayerId && g.Kind == SettlerKind.Geologist)
            .Select(g => (g.Id, At: g.TileAt(world.Map, world.Tick))).OrderBy(g => g.Id).ToList();
        // A geologist is stopped only when every one is more than 16 tiles from the aim.
        if (geologists.Count <= 0 || !geologists.All(g => HexCoord.Distance(g.At, aim) > RecallDistance)) return;
        // The farthest geologist is stopped where he stands.
        var farthest = geologists.MaxBy(g => HexCoord.Distance(g.At, aim));
        _client.MoveSoldiers([farthest.Id], farthest.At);
        History.Add($"{world.Tick / TicksPerSecond / 60}m geologist {farthest.Id} stopped at {farthest.At} for {aim}");
        // After a stop no other is made for 1680 ticks.
        _nextRecall = world.Tick + RecallEveryTicks;
    }

    /// <summary>
    /// One target at a time, for at most two pioneers and a limited time; a target is tried only once.
    /// </summary>
    private bool SendPioneers(View view, HexCoord target, bool room = false)
    {
        // While a target is held any other is refused; a repeat call for the same target reports
        // true without sending again.
        if (_pioneerTarget is { } aimed) return aimed == target;
        if (_pioneered.Contains(target) || view.Stock(Good.Shovel) == 0 || view.IdleCarriers < MinIdleCarriers
            // A target for room may lie beyond the own land; any other must be close to it.
            || !room && !view.OwnTiles.Any(t => HexCoord.Distance(t, target) <= PioneerRange))
            return false;
        _pioneerTarget = target;
        // The target is remembered for good, so it is never tried a second time.
        _pioneered.Add(target);
        _pioneersUntil = view.World.Tick + PioneerTicks;
        // No more than two pioneers, and never more than the carried soldiers in stock.
        _client.MakePioneers(target, Math.Min(PioneersSent, view.Stock(Good.Shovel)));
        History.Add($"{view.World.Tick / TicksPerSecond / 60}m pioneers for {target}");
        return true;
    }

    /// <summary>Room for a flag on any border this player already holds: the one with the most free land left around it.</summary>
    private HexCoord? RoomSpot(View view)
    {
        var world = view.World;
        HexCoord? best = null;
        // A border spot needs more than 39 free buildable tiles on the ring of radius 6 to be
        // chosen at all.
        var bestFree = 39;
        foreach (var tile in view.OwnTiles)
        {
            if (!OnBorder(world, tile) || _pioneered.Contains(tile)) continue;
            var free = 0;
            foreach (var spot in Spots.Ring(tile, RoomReach))
                if (world.Map.Contains(spot) && world.OwnerOf(spot) < 0
                    && TerrainRules.CanBuild(world.Map[spot])) free++;
            if (free > bestFree)
                (best, bestFree) = (tile, free);
        }
        return best;
    }

    /// <summary>
    /// Sends the pioneers to the current target while its time lasts, and turns them back into
    /// carriers once it is over.
    /// </summary>
    private void Pioneers(View view)
    {
        var world = view.World;
        var pioneers = world.Settlers.Values.Where(p => p.Player == world.PlayerId
            && p.Kind == SettlerKind.Pioneer).OrderBy(p => p.Id).ToList();
        var land = Land(world);
        var home = land.IslandOf(view.Start);
        // Only pioneers on the home island stay in the list.
        pioneers.RemoveAll(p => land.IslandOf(p.TileAt(world.Map, world.Tick)) != home);
        // Sent marks of pioneers no longer in the list are dropped so they cannot hold the target
        // open.
        foreach (var gone in _pioneersSent.Keys.Where(id => !pioneers.Any(p => p.Id == id)).ToList())
            _pioneersSent.Remove(gone);
        if (pioneers.Count == 0)
        {
            // With no pioneers left the target is cleared only once its time is up, so one just
            // ordered is not released early.
            if (_pioneerTarget is { } spent && world.Tick >= _pioneersUntil) _pioneerTarget = null;
            return;
        }
        if (_pioneerTarget is { } target && world.Tick < _pioneersUntil)
        {
            // Pioneers not yet on their task are sent again, and the tick of sending is noted.
            var waiting = pioneers.Where(p => p.TaskAt(world.Tick) is not (SettlerTask.ToStake or SettlerTask.Stake)).Select(p => p.Id).ToList();
            if (waiting.Count > 0)
            {
                _client.MoveSoldiers(waiting, target);
                foreach (var id in waiting) _pioneersSent[id] = world.Tick;
                return;
            }
            // A pioneer never sent keeps them waiting; otherwise they fall through and are
            // dismissed.
            if (pioneers.Any(p => !_pioneersSent.ContainsKey(p.Id)))
                return;
        }

        _client.DismissPioneers([.. pioneers.Select(p => p.Id)]);
        History.Add($"{world.Tick / TicksPerSecond / 60}m pioneers back to carrying ({_pioneerTarget})");
        _pioneerTarget = null;
        _pioneersSent.Clear();
    }

    /// <summary>
    /// Casts the first learnt spell that has a useful target; mana with nowhere useful to go is kept.
    /// </summary>
    private void CastSpells(View view)
    {
        var world = view.World;
        if (world.Tick < _nextCast) return;
        var available = SpellCasting.Spells(world).Where(s => s.Learnt).Select(s => s.Spell).ToList();
        if (available.Count == 0) return;
        HexCoord? target = null;
        // Blessing only stands until a spell with a target is found; without a target nothing is
        // cast.
        var first = Spell.Regrow;
        // The offensive spells go to an attack still under way.
        var attacking = _lastAttackTarget is not null && world.Tick < _nextAttack;
        foreach (var spell in available)
        {
            target = spell switch
            {
                Spell.Thorns or Spell.DustStorm or Spell.Mirage when attacking => _lastAttackTarget,
                // An own pump, mountain mine or sea mill that has not had this spell yet.
                Spell.Bloom when (from b in view.OwnBuildings(FactionRules.Own(BuildingType.Beehive, world.Faction))
                                        .Concat(view.OwnBuildings(BuildingType.GrainFarm))
                                        .Concat(view.OwnBuildings(BuildingType.Ranch))
                                  select (HexCoord?)b.Tile)
                    .FirstOrDefault(t => !_bloomed.Contains(t.Value)) is { } s => s,
                Spell.Regrow when view.OwnBuildings(BuildingType.Woodcutter)
                    .FirstOrDefault(w => w.Problem == WorkProblem.NothingInReach)?.Tile is { } stump
                    => stump + new HexCoord(6, 0),
                Spell.Swift when world.Mana(world.PlayerId) >= 2 * world.SpellCost(Spell.Swift) => view.Start,
                _ => null
            };
            if (target is not null)
            {
                first = spell;
                break;
            }
        }
        if (target is null) return;
        // Without an idle priest near the target nothing is cast and no wait is set, so the cast
        // is tried again at once.
        if (SpellCasting.NearestIdlePriest(world, target.Value) is not { } priest) return;
        _client.CastSpell(priest, first, target.Value);
        if (first == Spell.Bloom) _bloomed.Add(target.Value);
        // After a cast the next waits at least 420 ticks.
        _nextCast = world.Tick + CastEveryTicks;
        History.Add($"{world.Tick / TicksPerSecond / 60}m cast {first} at {target}");
    }
}
