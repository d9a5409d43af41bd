/*
 * Runs warship combat and the orders that start it. TakeAim checks the ship's chase and assault
 * and drops any that no longer hold. It then sets AimUnit or AimBuilding, and either halts the
 * ship or sends it through CloseIn to water near the target. FireWeapons reads those aims, checks
 * them again, and fires a thrown shot and the riders' volley. Orders clear earlier steering before
 * they set Foe, Assault or a patrol. Hits go through Hurt, and Sink drowns riders and takes back
 * the people and goods expected at the destination.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

public sealed partial class World
{
	/// Each warship picks what to shoot: the foe it chases, the building it assaults, or the nearest
	/// foe in reach. While walking or idle it closes in on a target it can't yet reach.
	private void TakeAim(int id, ref Settler s)
	{
		var aboard = AboardCount(id);
		// The reach depends on ammunition and the riders aboard. Hurl is the shot range while
		// ammunition lasts; otherwise it equals reach.
		var reach = WarshipRules.Reach(s.Ammunition, aboard);
		var hurl = s.Ammunition > 0 ? WarshipRules.ShotReach : reach;
		Building? structureWanted = null;
		if (s.Foe is >= 0 and var chasing)
		{
			ref var quarry = ref _settlers[chasing];
			var taken = Targetable(chasing, quarry) && AtWar(s.Player, quarry.Player) && reach != 0;
			// A chase is dropped once the quarry is more than 24 beyond reach: with reach 3, that
			// means a distance above 27. A reach of 0 also drops it.
			var lost = HexCoord.Distance(s.Tile, quarry.Tile) > 24 + reach;
			if (!taken || lost) s.Foe = -1;
		}
		if (s.Assault is >= 0 and var located)
		{
			var target = _buildings[located];
			var taken = !target.Removed && target.Player != s.Player && AtWar(s.Player, target.Player) && target.GarrisonIds.Count > 0;
			// An assault also needs at least one shot left, because a building aim fires only the
			// thrown weapon.
			if (!taken || s.Ammunition == 0) { s.Assault = -1; }
			else structureWanted = target;
		}
		// Aims are rebuilt on every call. A chased foe in reach comes first, then the assaulted
		// building within shot range, then the nearest enemy.
		s.AimUnit = s.AimBuilding = -1;
		if (s.Foe >= 0 && HexCoord.Distance(s.Tile, _settlers[s.Foe].Tile) <= reach) s.AimUnit = s.Foe;
		else if (structureWanted is not null && HexCoord.Distance(s.Tile, structureWanted.Tile) <= WarshipRules.ShotReach) s.AimBuilding = structureWanted.Id;
		else if (reach > 0) s.AimUnit = NearestTarget(s, reach);
		var wantsFight = s.Foe >= 0 || structureWanted is not null;
		// With a foe, canFight measures the distance against hurl, not reach. Otherwise it follows
		// whether an aim was found.
		var canFight = s.Foe >= 0 ? HexCoord.Distance(s.Tile, _settlers[s.Foe].Tile) <= hurl
			: structureWanted is not null ? s.AimBuilding >= 0 : s.AimUnit >= 0;
		if (s.State == SettlerState.Walking)
		{
			// A sailing ship halts once it can fight what it wants, or anything while patrolling,
			// but only under the Sail task.
			if ((wantsFight || s.Patrolling) && canFight && s.Task == SettlerTask.Sail) s.Halting = true;
			else if (s.Foe >= 0 && HexCoord.Distance(s.OrderedTo, _settlers[s.Foe].Tile) > hurl)
			{ if (!CloseIn(id, ref s, _settlers[s.Foe].Tile, hurl)) s.Foe = -1; }
			else if (s.Foe < 0 && structureWanted is not null && HexCoord.Distance(s.OrderedTo, structureWanted.Tile) > WarshipRules.ShotReach)
			{ if (!CloseIn(id, ref s, structureWanted.Tile, WarshipRules.ShotReach)) s.Assault = -1; }
			return;
		}
		// A busy ship, or one that can already fight from where it is, stays put.
		if (s.State != SettlerState.Idle || canFight) return;
		if (s.Foe >= 0) { if (!CloseIn(id, ref s, _settlers[s.Foe].Tile, hurl)) s.Foe = -1; }
		else if (structureWanted is not null) { if (!CloseIn(id, ref s, structureWanted.Tile, WarshipRules.ShotReach)) s.Assault = -1; }
		else if (s.Patrolling)
		{
			// Reaching the current end of the patrol flips its direction, so the ship shuttles
			// between PatrolFrom and PatrolTo. A failed walk ends the patrol.
			if (s.Tile == (s.PatrolBack ? s.PatrolFrom : s.PatrolTo)) s.PatrolBack = !s.PatrolBack;
			if (!TryStartWalk(id, ref s, s.PatrolBack ? s.PatrolFrom : s.PatrolTo, SettlerTask.Sail)) s.Patrolling = false;
		}
	}

	/// Nearest targetable foe in reach; ties go to the lowest id.
	private int NearestTarget(in Settler s, int reach)
	{
		var best = -1;
		var bestDistance = int.MaxValue;
		for (var player = 0; player < PlayerCount; player++)
		{
			if (!AtWar(s.Player, player)) continue;
			// Each per-player index returns one candidate within reach, or -1. Only boats,
			// soldiers and caravans of players at war are searched.
			Consider(_boatsAt[player].FindNearest(s.Tile, reach), s.Tile, ref best, ref bestDistance);
			Consider(_soldiersAt[player].FindNearest(s.Tile, reach), s.Tile, ref best, ref bestDistance);
			Consider(_caravansAt[player].FindNearest(s.Tile, reach), s.Tile, ref best, ref bestDistance);
		}
		return best;
	}

	/// Weighs one found target against the best so far; -1 is none found.
	private void Consider(int target, HexCoord from, ref int best, ref int bestDistance)
	{
		if (target < 0 || !Targetable(target, _settlers[target])) return;
		var distance = HexCoord.Distance(from, _settlers[target].Tile);
		// The first valid candidate always wins, since bestDistance starts at int.MaxValue.
		if (distance < bestDistance || (distance == bestDistance && target < best))
		{ best = target; bestDistance = distance; }
	}

	/// Sends a warship to the nearest cell of its own water region that lies close enough to the
	/// target; false when there is none.
	private bool CloseIn(int id, ref Settler s, HexCoord target, int reach)
	{
		var region = _water.RegionOf(s.Tile);
		// The ship stops within reach minus one of the target, but never less than 1: reach 5
		// gives a margin of 4, and reach 0 or 1 gives 1.
		var margin = Math.Max(1, reach - 1);
		HexCoord? best = null;
		var bestDistance = int.MaxValue;
		for (var dy = -margin; dy <= margin; dy++)
			for (var dx = -margin; dx <= margin; dx++)
			{
				var tile = target + new HexCoord(dx, dy);
				// The square of offsets is cut to a hexagon by hex distance. A ship whose region
				// is 0 finds no cell.
				if (HexCoord.Distance(target, tile) > margin || !_map.Contains(tile) || _water.RegionOf(tile) != region || region == 0) continue;
				var distance = HexCoord.Distance(s.Tile, tile);
				// A tie can only follow an accepted cell, so best is set whenever it is read here.
				// Ties go to the lowest row, then the lowest column.
				if (distance < bestDistance || (distance == bestDistance && (tile.Y, tile.X).CompareTo((best!.Value.Y, best.Value.X)) < 0))
				{ best = tile; bestDistance = distance; }
			}
		if (!best.HasValue) return false;
		s.OrderedTo = best.Value;
		// Already on the cell, a walking ship is told to halt instead of sailing.
		if (best.Value != s.Tile) return Sail(id, best.Value);
		if (s.State == SettlerState.Walking) s.Halting = true;
		return true;
	}

	private void FireWeapons(int id, ref Settler s)
	{
		// Each building hit strikes the first soldier in its garrison.
		if (s.AimBuilding >= 0)
		{
			var target = _buildings[s.AimBuilding];
			if (target.Removed || target.GarrisonIds.Count == 0 || !AtWar(s.Player, target.Player) || s.Ammunition == 0 || Tick < s.NextShot || HexCoord.Distance(s.Tile, target.Tile) > WarshipRules.ShotReach) return;
			Throw(id, ref s, target.Tile);
			var soldierId = target.GarrisonIds[0];
			ref var soldier = ref _settlers[soldierId];
			soldier.Hp = Math.Max(0, soldier.Hp - WarshipRules.ShotDamage);
			if (soldier.Hp > 0) { _events.Add(new WorldEvent { Kind = WorldEventKind.SettlerHit, Entity = soldierId, Tile = soldier.Tile, Amount = soldier.Hp }); return; }
			// A dead defender leaves the garrison before Kill runs. Once the garrison is empty,
			// the next TakeAim drops the assault.
			target.GarrisonIds.RemoveAt(0);
			Kill(soldierId, ref soldier);
			MarkChanged(target);
			return;
		}
		if (s.AimUnit < 0) return;
		var firedAt = s.AimUnit;
		// An aim at a unit that can no longer be targeted, or whose player is no longer at war, is
		// cleared without firing.
		if (!Targetable(firedAt, _settlers[firedAt]) || !AtWar(s.Player, _settlers[firedAt].Player))
		{ s.AimUnit = -1; return; }
		var targetTile = _settlers[firedAt].Tile;
		var distance = HexCoord.Distance(s.Tile, targetTile);
		// The thrown weapon and the riders' volley can both land in the same tick.
		if (s.Ammunition > 0 && Tick >= s.NextShot && distance <= WarshipRules.ShotReach)
		{ Throw(id, ref s, targetTile); Hurt(firedAt, WarshipRules.ShotDamage, id); }
		// The volley needs the target still alive after the thrown shot. It uses the bowman's
		// reach whatever kinds the riders are.
		if (Tick >= s.NextVolley && distance <= MilitaryRules.Reach(SettlerKind.Bowman) && !_settlers[firedAt].Dead
			&& _aboard.TryGetValue(id, out var riders))
		{
			var damage = 0;
			foreach (var rider in riders)
			{
				ref var soldier = ref _settlers[rider];
				if (!soldier.Dead) damage += MilitaryRules.Damage(soldier.Kind, soldier.Rank);
			}
			// With no living rider, nothing fires and the volley timer is not restarted.
			if (damage == 0) return;
			// Volleys repeat every 17 ticks. An Amount of 1 sets this event apart from a thrown
			// shot, which leaves Amount unset.
			s.NextVolley = Tick + 17;
			_events.Add(new WorldEvent { Kind = WorldEventKind.Shot, Entity = id, Tile = targetTile, Amount = 1 });
			Hurt(firedAt, damage, id);
		}
	}

	private void Throw(int id, ref Settler s, HexCoord at)
	{
		// LoadChanged reports the ammunition that is left.
		s.Ammunition--;
		s.NextShot = Tick + WarshipRules.ShotTicks;
		_events.Add(new WorldEvent { Kind = WorldEventKind.Shot, Entity = id, Tile = at });
		LoadChanged(id, s);
	}

	/// An idle fighter hit from beyond its own reach takes the shooter as its foe.
	private void Hurt(int id, int damage, int shooter)
	{
		ref var s = ref _settlers[id];
		s.Hp = Math.Max(0, s.Hp - damage);
		// A hit that brings HP to 0 kills without a hit event.
		if (s.Hp == 0) { Kill(id, ref s); return; }
		_events.Add(new WorldEvent { Kind = WorldEventKind.SettlerHit, Entity = id, Tile = s.Tile, Amount = s.Hp });
		if (s.Foe >= 0 || s.State != SettlerState.Idle || s.Task != SettlerTask.None || !MilitaryRules.Fights(s.Kind)) return;
		// A fighter strikes back only if it is idle with no task and no foe, and only when the
		// shooter stands within its own reach. It then wakes on the next tick.
		if (HexCoord.Distance(s.Tile, _settlers[shooter].Tile) > MilitaryRules.Reach(s.Kind)) return;
		s.Foe = shooter;
		s.WakeTick = Tick + 1;
	}

	/// <summary>The ship leaves the fleet index, its riders drown, and a load it still carried is no
	/// longer expected at its destination.</summary>
	private void Sink(int id, ref Settler s)
	{
		_boatsAt[s.Player].RemoveIfPresent(id);
		var aboardExpedition = s.Task == SettlerTask.Ship && s.Destination >= 0;
		// People count as expected at the destination only on a Ship-task trip whose ship was not
		// in the afloat expedition set.
		if (_expeditionsAfloat.Remove(id)) aboardExpedition = false;
		if (_aboard.Remove(id, out var riders))
			foreach (var rider in riders)
			{
				ref var who = ref _settlers[rider];
				if (who.Dead) continue;
				// For such a ferry, each living rider lowers the destination's incoming count for
				// its kind, never below 0.
				if (aboardExpedition && s.Kind == SettlerKind.Ferry)
					_buildings[s.Destination].PeopleIncoming[PeopleIndex(who.Kind)] = Math.Max(0, _buildings[s.Destination].PeopleIncoming[PeopleIndex(who.Kind)] - 1);
				Drown(rider, ref who);
			}
		if (s.Kind == SettlerKind.CargoBoat && s.Carrying is { } good && s.Pack > 0)
		{
			// Passing the negative pack size withdraws the load from what the destination expects.
			Expect(s.Destination, good, -s.Pack);
			s.Pack = 0;
			s.Carrying = null;
		}
		s.Ammunition = 0;
		s.Patrolling = false;
		s.Halting = false;
	}

	/// Killed where it is if its kind can be hurt; otherwise it is lost at sea and goes still.
	private void Drown(int id, ref Settler u)
	{
		// A kind that can't be hurt stays on its tile, marked lost, with no home or task. Its
		// WakeTick of int.MaxValue keeps it asleep, and it still raises a died event.
		if (MilitaryRules.CanBeHurt(u.Kind)) { u.Hp = 0; Kill(id, ref u); return; }
		u.Lost = true;
		u.ExportTo = u.Home = -1;
		u.HasPendingWalk = false;
		u.State = SettlerState.Idle;
		u.Task = SettlerTask.None;
		u.Destination = -1;
		u.WakeTick = int.MaxValue;
		_events.Add(new WorldEvent { Kind = WorldEventKind.SettlerDied, Entity = id, Tile = u.Tile });
	}

	// An order for a warship: it settles in to fight or sit on the spot, so nothing carried over
	// may keep steering it.

	private bool OrderableWarship(int player, int id) =>
		(uint)id < (uint)_settlerCount && _settlers[id] is { Dead: false, Kind: SettlerKind.Warship } w && w.Player == player;

	/// <summary>
	/// OrderedTo is set back to the current tile, so an earlier walk target can't steer the ship.
	/// </summary>
	private void ClearWarshipOrders(ref Settler s)
	{
		s.Foe = -1;
		s.Assault = -1;
		s.Patrolling = false;
		s.Halting = false;
		s.OrderedTo = s.Tile;
	}

	private CommandOutcome AttackUnit(PlayerCommand command)
	{
		var ships = (command.SettlerIds ?? []).Distinct().Where(id => OrderableWarship(command.Player, id)).ToList();
		if (ships.Count == 0) return CommandOutcome.NotAllowed;
		// The target's settler id travels in the command's Count field. The unsigned cast rejects
		// negative ids in the same compare.
		var target = command.Count;
		if ((uint)target >= (uint)_settlerCount || _settlers[target].Player == command.Player || !Targetable(target, _settlers[target])) return CommandOutcome.NotAllowed;
		if (!AtWar(command.Player, _settlers[target].Player)) return CommandOutcome.NotAtWar;
		var where = _settlers[target].Tile;
		// Only one chosen ship needs to be within OrderReach, but every chosen ship then takes the
		// foe.
		if (!ships.Any(id => HexCoord.Distance(_settlers[id].Tile, where) <= WarshipRules.OrderReach)) return CommandOutcome.NotAllowed;
		foreach (var id in ships)
		{
			ref var s = ref _settlers[id];
			ClearWarshipOrders(ref s);
			s.Foe = target;
		}
		return CommandOutcome.Accepted;
	}

	/// The ship aims at the building and steers toward the waterline; false if no warship of the
	/// player's was among the ids.
	private bool Bombard(int player, int[] ids, Building target)
	{
		var any = false;
		// The building isn't checked here. If it is invalid, TakeAim drops the assault later.
		foreach (var id in ids.Distinct())
		{
			if (!OrderableWarship(player, id)) continue;
			ref var s = ref _settlers[id];
			ClearWarshipOrders(ref s);
			s.Assault = target.Id;
			any = true;
		}
		return any;
	}

	private CommandOutcome Patrol(PlayerCommand command)
	{
		if (!_map.Contains(command.Tile)) return CommandOutcome.OutOfBounds;
		var ships = (command.SettlerIds ?? []).Distinct().Where(id => OrderableWarship(command.Player, id)).ToList();
		if (ships.Count == 0) return CommandOutcome.NotAllowed;
		var any = false;
		foreach (var id in ships)
		{
			ref var s = ref _settlers[id];
			var anchor = NearestWater(s.Tile, command.Tile);
			// A ship with no water of its region near the click, or whose nearest such cell is its
			// own tile, keeps its old orders.
			if (anchor is not { } there || there == s.Tile) continue;
			ClearWarshipOrders(ref s);
			s.PatrolFrom = s.Tile;
			s.PatrolTo = there;
			s.PatrolBack = false;
			s.Patrolling = true;
			// The ship's tile becomes the home end of the patrol. The order is accepted if at
			// least one ship started.
			if (!Sail(id, there)) s.Patrolling = false;
			any |= s.Patrolling;
		}
		return any ? CommandOutcome.Accepted : CommandOutcome.NotAllowed;
	}

	private HexCoord? NearestWater(HexCoord from, HexCoord target)
	{
		var region = _water.RegionOf(from);
		// Ring by ring outward from the clicked cell, up to 8 steps; within a ring the lowest
		// row, then column, wins.
		for (var radius = 0; radius <= 8; radius++)
		{
			HexCoord? best = null;
			for (var dy = -radius; dy <= radius; dy++)
				for (var dx = -radius; dx <= radius; dx++)
				{
					var tile = target + new HexCoord(dx, dy);
					// A ring holds only the cells at exactly this hex distance. The first ring
					// with a cell in the ship's region ends the search.
					if (HexCoord.Distance(target, tile) != radius || !_map.Contains(tile) || region == 0 || _water.RegionOf(tile) != region) continue;
					if (best is null || (tile.Y, tile.X).CompareTo((best.Value.Y, best.Value.X)) < 0) best = tile;
				}
			if (best is not null) return best;
		}
		return null;
	}
}
