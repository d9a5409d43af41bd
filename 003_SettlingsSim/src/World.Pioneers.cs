using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim.Pathfinding;

namespace Settlings.Sim;

public sealed partial class World
{
	public IReadOnlyList<(int Player, Spell Kind, HexCoord Centre, int EndTick)> Effects => _effects;

	private void Cast(int id, ref Settler s)
	{
		int cost = SpellCost(s.Player, s.Casting);
		// With too little mana the cast is dropped and the settler goes idle. The mana is not
		// touched.
		if (_mana[s.Player] < cost)
		{
			BecomeIdle(id, ref s, false);
			return;
		}

		AddMana(s.Player, -cost);
		// There are seven slots per player, one for each spell kind. Player 2 casting kind 3
		// counts at index 17.
		_spellCasts[s.Player * SpellRules.Count + (int)s.Casting]++;
		int radius = SpellRules.Radius(s.Casting);
		if (s.Casting == Spell.Regrow)
		{
			// The loop scans the bounding rhombus of q and r. The distance test trims it to a hex
			// of the given radius.
			for (int r = -radius; r <= radius; r++)
			for (int q = -radius; q <= radius; q++)
			{
				var from = s.CastAt + new HexCoord(q, r);
				if (HexCoord.Distance(s.CastAt, from) <= radius)
					TryPlantTree(from, true);
			}
		}
		else if (s.Casting == Spell.Bloom)
		{
			for (int r = -radius; r <= radius; r++)
			for (int q = -radius; q <= radius; q++)
			{
				var at = s.CastAt + new HexCoord(q, r);
				// Only terrains that have a bloomed form change. SpellRules.Bloomed returns null
				// for the rest.
				if (HexCoord.Distance(s.CastAt, at) <= radius && _map.Contains(at) && (SpellRules.Bloomed(_map[at]) is Terrain into))
					SetTerrain(_map.IndexOf(at), into);
			}
		}
		else
		{
			// Tree and bloom spells change the map right away and leave no lasting effect. Every
			// other spell lives in the effect list until its end tick.
			_effects.Add((s.Player, s.Casting, s.CastAt, Tick + SpellRules.DurationTicks(s.Casting)));
			if (s.Casting == Spell.Mirage)
				Conjure(s.Player, s.CastAt, Tick + SpellRules.DurationTicks(s.Casting));
		}
		_events.Add(new WorldEvent { Kind = WorldEventKind.SpellCast, Entity = id, Player = s.Player, Tile = s.CastAt, Amount = (int)s.Casting,
			Duration = SpellRules.DurationTicks(s.Casting) });
		StartWork(id, ref s, SpellRules.CastTicks, SettlerTask.Cast);
	}

	// A tile's ground changed: told once with its terrain and, where the tile has a cosmetic face,
	// once more with what is drawn there.
	private void SetTerrain(int index, Terrain terrain)
	{
		_map.SetTerrainAt(index, terrain);
		_events.Add(new WorldEvent { Kind = WorldEventKind.TerrainChanged, Entity = -1, Tile = _map.CoordOf(index), Amount = (int)terrain });
		if (_map.HasCosmetic(index))
			_events.Add(new WorldEvent { Kind = WorldEventKind.TerrainChanged, Entity = -1, Tile = _map.CoordOf(index), Amount = (int)_map.DrawnAt(index) });
	}

	// Seed a conjuration: up to six shadow soldiers, on every third free spot within the spell's
	// radius, the nearer spots first, gone at the end tick.
	private void Conjure(int player, HexCoord center, int endTick)
	{
		int made = 0;
		int offered = 0;
		foreach (var spot in FormationSpots(center))
		{
			if (made == SpellRules.Phantoms || HexCoord.Distance(spot, center) > SpellRules.Radius(Spell.Mirage))
				break;
			// The counter goes up only on free spots, so occupied spots are not counted. A soldier
			// lands on the 1st, 4th, 7th... free spot. With six made, the search has used at least
			// sixteen free spots.
			if (_bodyAt[_map.IndexOf(spot)] || offered++ % 3 != 0)
				continue;
			int id = Spawn(SettlerKind.Phantom, player, spot, -1, rank: 1);
			_settlers[id].WakeTick = endTick;
			_caravansAt[player].Add(id, spot);
			made++;
		}
	}

	// How many shadow soldiers a player has standing.
	public int Phantoms(int player)
	{
		int count = 0;
		for (int id = 0; id < _settlerCount; id++)
		{
			ref readonly Settler s = ref _settlers[id];
			if (s.Kind == SettlerKind.Phantom && !s.Dead && s.Player == player)
				count++;
		}
		return count;
	}

	// Set a tile alight with a fire of its own, lasting as long as the fire spell.
	private void SetAlight(int player, HexCoord tile)
	{
		int duration = SpellRules.DurationTicks(Spell.Burning);
		_effects.Add((player, Spell.Burning, tile, Tick + duration));
		_events.Add(new WorldEvent { Kind = WorldEventKind.SpellCast, Entity = -1, Player = player, Tile = tile, Amount = (int)Spell.Burning, Duration = duration });
	}

	// Every fighter standing in an enemy's fire loses three hit points.
	private void Burn()
	{
		bool alight = false;
		foreach (var effect in _effects)
			alight |= effect.Kind == Spell.Burning;
		if (!alight)
			return;

		for (int id = 0; id < _settlerCount; id++)
		{
			ref Settler s = ref _settlers[id];
			// Soldiers with a home are inside a building and are not touched by fire. Settlers
			// already dying are skipped, so Kill is not run on them twice.
			if (!MilitaryRules.Fights(s.Kind) || s.Hp <= 0 || (s.Home >= 0 && MilitaryRules.IsSoldier(s.Kind)) || s.Task == SettlerTask.Aboard
			    || !InEnemyEffect(s.Player, s.Tile, Spell.Burning))
				continue;
			// The value is clamped at zero so Kill fires once, on the hit that brings Hp to zero.
			s.Hp = Math.Max(0, s.Hp - SpellRules.BurnDamage);
			if (s.Hp == 0)
				Kill(id, ref s);
			else
				_events.Add(new WorldEvent { Kind = WorldEventKind.SettlerHit, Entity = id, Tile = s.Tile, Amount = s.Hp });
		}
	}

	// Drop the spent effects, burn every 14 ticks, and every 28 ticks strike the enemy soldiers
	// caught in a lightning spell.
	private void UpdateEffects()
	{
		if (_effects.Count == 0)
			return;
		// Spent effects are dropped before the damage passes, so a fire or lightning whose end
		// tick is now does no more harm.
		_effects.RemoveAll(e => e.EndTick <= Tick);
		// Tick 28 is also a multiple of 14. On those ticks, fire burns before lightning strikes.
		if (Tick % SpellRules.BurnEveryTicks == 0)
			Burn();
		if (Tick % SpellRules.ThornsEveryTicks != 0)
			return;
		foreach (var (player, kind, centre, _) in _effects)
		{
			if (kind != Spell.Thorns)
				continue;
			int radius = SpellRules.Radius(kind);
			for (int id = 0; id < _settlerCount; id++)
			{
				ref Settler s = ref _settlers[id];
				if (!MilitaryRules.IsSoldier(s.Kind) || !AtWar(s.Player, player) || s.Hp <= 0 || s.Home >= 0 || s.Task == SettlerTask.Aboard
				    || HexCoord.Distance(s.Tile, centre) > radius)
					continue;
				s.Hp = Math.Max(0, s.Hp - SpellRules.ThornsDamage);
				if (s.Hp == 0)
					Kill(id, ref s);
				else
					_events.Add(new WorldEvent { Kind = WorldEventKind.SettlerHit, Entity = id, Tile = s.Tile, Amount = s.Hp });
			}
		}
	}

	// Whether a tile lies within one of the player's own swiftness spells.
	private bool InSwift(int player, HexCoord tile)
	{
		foreach (var (owner, kind, centre, _) in _effects)
			if (owner == player && kind == Spell.Swift && HexCoord.Distance(centre, tile) <= SpellRules.Radius(kind))
				return true;
		return false;
	}

	// Whether a tile lies within a spell of this kind cast by someone at war with the player.
	private bool InEnemyEffect(int player, HexCoord tile, Spell kind)
	{
		foreach (var (owner, effectKind, centre, _) in _effects)
			if (AtWar(owner, player) && effectKind == kind && HexCoord.Distance(centre, tile) <= SpellRules.Radius(effectKind))
				return true;
		return false;
	}

	// Send up to `count` idle carriers to fetch a shovel from the nearest store holding one; each
	// becomes a pioneer once he has it.
	private CommandOutcome MakePioneers(int player, HexCoord near, int count)
	{
		if (count < 1 || count > PlayerCommand.MaxCarriersPerCommand)
			return CommandOutcome.InvalidCount;
		if (!_map.Contains(near))
			return CommandOutcome.OutOfBounds;
		if (_territory == null)
			return CommandOutcome.OutsideTerritory;
		var regions = CarrierRegions;
		var outcome = CommandOutcome.MissingTool;
		for (int made = 0; made < count; made++)
		{
			int supplier = Suppliers(player, Good.Shovel).FindNearest(near, int.MaxValue);
			if (supplier < 0)
				break;
			Building store = _buildings[supplier];
			int region = regions.RegionOf(store.Tile);
			// Region 0 means the store is not on carrier-walkable ground, so no carrier is
			// searched for.
			int carrier = region == 0 ? -1
				: _idleCarriers[player].FindNearest(store.Tile, int.MaxValue, regions, region);
			if (carrier < 0)
			{
				// NoCarrier is reported only when nobody at all was sent. A partial success still
				// returns Ok.
				if (made == 0)
					outcome = CommandOutcome.NoCarrier;
				break;
			}
			ref Settler s = ref _settlers[carrier];
			_idleCarriers[player].Remove(carrier);
			// The shovel is promised before the next turn of the loop. The next FindNearest then
			// sees the smaller stock and will not send two carriers for the same last shovel.
			store.Promise(Good.Shovel);
			UpdateSupplier(store);
			s.Source = store.Id;
			s.JobGood = Good.Shovel;
			if (!TryStartWalk(carrier, ref s, store.Tile, SettlerTask.ToShovel))
				TakeShovel(carrier, ref s);
			outcome = CommandOutcome.Accepted;
		}
		return outcome;
	}

	// The carrier takes his shovel out of the store and is a pioneer from now on.
	private void TakeShovel(int id, ref Settler s)
	{
		Building store = _buildings[s.Source];
		store.HandOver(Good.Shovel);
		MarkChanged(store);
		UpdateSupplier(store);
		PickUp(id, ref s, Good.Shovel);
		s.Source = -1;
		RemoveIfEmptyPile(store);
		s.Kind = SettlerKind.Pioneer;
		_events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = id, Tile = s.Tile, SettlerKind = s.Kind, Home = -1 });
		s.State = SettlerState.Idle;
		s.Task = SettlerTask.None;
		s.WakeTick = int.MaxValue;
	}

	// Point a pioneer at a new tile to stake around. An idle one starts at once; a busy one keeps
	// the next square (or the tile itself) as the walk he takes once he's done.
	private bool SendPioneer(int id, ref Settler s, HexCoord tile)
	{
		// A tile within one step already counts as reached. A pioneer who is being dismissed takes
		// no new orders.
		if (HexCoord.Distance(s.Tile, tile) <= 1 || s.Dismissed)
			return false;
		s.Pioneering = true;
		s.PioneerAt = tile;
		if (s.State == SettlerState.Idle)
		{
			ContinuePioneering(id, ref s);
			return true;
		}
		var next = NextStakeSquare(id, in s);
		s.HasPendingWalk = true;
		// With no square to stake near the new tile, the busy pioneer only walks there once he is
		// done.
		s.PendingGoal = next.HasValue ? next.Value.Stand : tile;
		s.PendingTask = next.HasValue ? SettlerTask.ToStake : SettlerTask.ToPosition;
		if (next.HasValue)
			s.Target = next.Value.Square;
		return true;
	}

	// Walk the pioneer to the next square he can stake, skipping up to eight he can't reach right
	// now. With none left he stops pioneering and walks back to the tile he was sent to.
	private void ContinuePioneering(int id, ref Settler s)
	{
		// The eight-attempt cap keeps the search from scanning the ring forever when every
		// candidate square is unreachable.
		for (int attempt = 0; s.Pioneering && attempt < 8; attempt++)
		{
			var square = NextStakeSquare(id, in s);
			if (square == null)
				break;
			var (at, stand) = square.Value;
			s.Target = at;
			if (TryStartWalk(id, ref s, stand, SettlerTask.ToStake))
				return;
			if (s.Tile == stand)
			{
				s.Task = SettlerTask.ToStake;
				Arrive(id, ref s);
				return;
			}
			// An unreachable square is remembered so the next attempt picks a different one. The
			// set is cleared once the search ends, so the squares get another try next time.
			_stakeSkipped.Add(_map.IndexOf(at));
		}
		_stakeSkipped.Clear();
		bool wasPioneering = s.Pioneering;
		s.Pioneering = false;
		s.State = SettlerState.Idle;
		s.Task = SettlerTask.None;
		// Parking the wake tick at int.MaxValue keeps an idle pioneer asleep until something
		// points him at a new tile or dismisses him.
		s.WakeTick = int.MaxValue;
		if (wasPioneering && HexCoord.Distance(s.Tile, s.PioneerAt) > 1)
			TryStartWalk(id, ref s, s.PioneerAt, SettlerTask.ToPosition);
	}

	// The four hexes a stake square covers.
	private static HexCoord[] SquareCorners(HexCoord square) =>
		[square, square + new HexCoord(1, 0), square + new HexCoord(0, 1), square + new HexCoord(1, 1)];

	// How far a tile is from the nearest of a square's four corners.
	private static int SquareDistance(HexCoord square, HexCoord tile)
	{
		int nearest = int.MaxValue;
		foreach (var corner in SquareCorners(square))
			nearest = Math.Min(nearest, HexCoord.Distance(corner, tile));
		return nearest;
	}

	// The best square around the pioneer's tile he may stake and can stand beside: nearest the
	// tile first, then nearest his stand, then by position.
	private (HexCoord Square, HexCoord Stand)? NextStakeSquare(int id, in Settler s)
	{
		FindStakesTaken(id, s.Player);
		(HexCoord Square, HexCoord Stand)? best = null;
		(int Reach, int First, int Q, int R) bestScore = default;
		const int Ring = Rules.PioneerReach;
		for (int dr = -Ring - 1; dr <= Ring; dr++)
		for (int dq = -Ring - 1; dq <= Ring; dq++)
		{
			var at = s.PioneerAt + new HexCoord(dq, dr);
			int reach = SquareDistance(at, s.PioneerAt);
			// The reach is taken from the nearest corner and not from the square's origin. So
			// origins one step below and left of the ring still qualify, which is why the loops
			// start at -Ring - 1.
			if (reach > Ring || !CanStake(s.Player, at, s.PioneerAt) || _stakeSkipped.Contains(_map.IndexOf(at))
			    || StandFor(at, s.Tile) is not HexCoord stand)
				continue;
			// Tuples compare field by field. Reach decides first, then the walk to the stand, then
			// Y and X. The last two make the choice the same on every run, whatever the loop
			// order.
			var score = (reach, HexCoord.Distance(s.Tile, stand), at.Y, at.X);
			if (best == null || score.CompareTo(bestScore) < 0)
			{
				best = (at, stand);
				bestScore = score;
			}
		}
		return best;
	}

	// The corner of a square nearest `from` that is passable, unblocked and reachable from there;
	// none when no corner is.
	private HexCoord? StandFor(HexCoord square, HexCoord from)
	{
		HexCoord? best = null;
		foreach (var corner in SquareCorners(square))
			if (_map.IsPassable(corner) && !_obstacles.IsBlocked(corner) && _regions.Connected(from, corner)
			    && (best == null || HexCoord.Distance(from, corner) < HexCoord.Distance(from, best.Value)))
				best = corner;
		return best;
	}

	// The corners of the squares the player's other pioneers are staking right now.
	private void FindStakesTaken(int self, int player)
	{
		_stakeTaken.Clear();
		for (int i = 0; i < _settlerCount; i++)
		{
			if (i == self)
				continue;
			var other = _settlers[i];
			if (other.Kind != SettlerKind.Pioneer || !other.Pioneering || other.Player != player
			    || other.Task is not (SettlerTask.ToStake or SettlerTask.Stake))
				continue;
			foreach (var corner in SquareCorners(other.Target))
				_stakeTaken.Add(_map.IndexOf(corner));
		}
	}

	// Whether a pioneer may stake `square` working from `spot`: all four corners on the map, at
	// least one of them unowned, at least one the player's own, the spot itself or being staked
	// already, and not all four being staked already.
	private bool CanStake(int player, HexCoord square, HexCoord spot)
	{
		if (_territory == null)
			return false;
		foreach (var corner in SquareCorners(square))
			if (!_map.Contains(corner))
				return false;
		bool raw = false, touches = false, allTaken = true;
		foreach (var corner in SquareCorners(square))
		{
			int index = _map.IndexOf(corner);
			int who = _territory.OwnerAt(index);
			raw |= who == -1;
			// A corner counts as touching when it is the player's own, when it is the working spot
			// itself, or when another pioneer of his is staking it already. That lets a chain of
			// squares grow outward from squares still being staked.
			touches |= !(who != player && corner != spot) || _stakeTaken.Contains(index);
			allTaken &= _stakeTaken.Contains(index);
		}
		return raw && touches && !allTaken;
	}

	// Drive the stake: the square's corners join the player's territory. A dismissed pioneer goes
	// back to carrying, a pending walk is taken next, otherwise he carries on pioneering.
	private void FinishStake(int id, ref Settler s)
	{
		foreach (var corner in SquareCorners(s.Target))
			if (_territory.Stake(corner, s.Player))
				ApplyTerritoryChanges();
		if (s.Dismissed)
		{
			BecomeCarrierAgain(id, ref s);
			return;
		}
		if (s.HasPendingWalk)
		{
			s.HasPendingWalk = false;
			if (!TryStartWalk(id, ref s, s.PendingGoal, s.PendingTask))
			{
				s.Task = s.PendingTask;
				Arrive(id, ref s);
			}
			return;
		}
		s.State = SettlerState.Idle;
		ContinuePioneering(id, ref s);
	}

	// An idle pioneer is dismissed at once; a busy one finishes what he's doing first.
	private void DismissPioneer(int id, ref Settler s)
	{
		s.Pioneering = false;
		if (s.State == SettlerState.Idle)
			BecomeCarrierAgain(id, ref s);
		else
		{
			s.Dismissed = true;
			s.HasPendingWalk = false;
		}
	}

	// Back to being a plain carrier. A shovel he carries goes back to the nearest store, or, when
	// he can't walk there, is dropped and added to the nearest store's stock.
	private void BecomeCarrierAgain(int id, ref Settler s)
	{
		s.Kind = SettlerKind.Carrier;
		s.Dismissed = false;
		s.Pioneering = false;
		s.State = SettlerState.Idle;
		s.Task = SettlerTask.None;
		_events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = id, Tile = s.Tile,
			SettlerKind = s.Kind, Home = -1 });
		if (s.Carrying != Good.Shovel)
		{
			BecomeIdleCarrier(id, ref s);
			return;
		}
		var from = s.Tile;
		int player = s.Player;
		var home = _buildings
			.Where(b => b.Player == player && b.IsStorage && !b.Removed && !b.Demolishing)
			.MinBy(b => (b.Type == BuildingType.Storehouse ? 1 : 0, HexCoord.Distance(from, b.Tile), b.Id));
		if (home != null)
		{
			home.AddIncoming(Good.Shovel);
			s.Source = -1;
			s.Destination = home.Id;
			s.JobGood = Good.Shovel;
			if (TryStartWalk(id, ref s, home.Tile, SettlerTask.ToDropoff))
				return;
			// The incoming shovel booked above is undone when the walk can't start, so the store's
			// incoming count stays right.
			home.RemoveIncoming(Good.Shovel);
			s.Destination = -1;
		}
		Drop(id, ref s);
		// The fallback may pick a store that is being demolished, since it only needs somewhere to
		// book the dropped shovel.
		var shed = home ?? _buildings
			.Where(b => b.Player == player && b.IsStorage && !b.Removed)
			.MinBy(b => (HexCoord.Distance(from, b.Tile), b.Id));
		if (shed != null)
			AddGoods(shed.Id, Good.Shovel, 1);
		BecomeIdleCarrier(id, ref s);
	}

	public int ScoutReadyTick(int player) => _scoutReady[player];

	// Whether an enemy soldier stands within six hexes of the scout.
	private bool Caught(in Settler s)
	{
		for (int other = 0; other < PlayerCount; other++)
			if (AtWar(other, s.Player) && _soldiersAt[other].FindNearest(s.Tile, Rules.ScoutCaughtRadius) >= 0)
				return true;
		return false;
	}

	// Whether an enemy soldier stands within three hexes of the scout.
	private bool Found(in Settler s)
	{
		for (int other = 0; other < PlayerCount; other++)
			if (AtWar(other, s.Player) && _soldiersAt[other].FindNearest(s.Tile, 3) >= 0)
				return true;
		return false;
	}

	// A scout with nothing more to look at walks home, or is done where he stands.
	private void ScoutGoHome(int id, ref Settler s)
	{
		if (!TryStartWalk(id, ref s, s.ScoutFrom, SettlerTask.ScoutHome))
			ScoutDone(id, ref s);
	}

	// The scout goes back to being an idle carrier.
	private void ScoutDone(int id, ref Settler s)
	{
		s.Kind = SettlerKind.Carrier;
		// Hp is set to zero so the scout is no longer counted as a fighting body.
		s.Hp = 0;
		s.Spying = false;
		_events.Add(new WorldEvent { Kind = WorldEventKind.SettlerAssigned, Entity = id, Tile = s.Tile,
			SettlerKind = s.Kind, Home = -1 });
		BecomeIdleCarrier(id, ref s);
	}

	// One wizard's current mana.
	public int Mana(int player) => _mana[player];

	// Change the mana total and tell whoever's watching it.
	private void AddMana(int player, int amount)
	{
		_mana[player] += amount;
		_events.Add(new WorldEvent { Kind = WorldEventKind.ManaChanged, Entity = -1, Player = player, Amount = _mana[player] });
	}

	// A temple with gold turns the nearest idle carrier into a priest, one at a time and at most
	// six priests per player, counting those already on their way to a temple.
	private void TrainPriests()
	{
		foreach (var b in _consumers)
		{
			if (b.Type != BuildingType.LargeTemple || b.Recruiting || b.Stopped || b.Demolishing || b.Input(Good.Gold) == 0
			    || Tick < b.NextPriestTick)
				continue;
			int priests = 0;
			// Carriers already walking to a temple to enlist count toward the cap of six priests.
			// Without them, several temples could go over the cap in the same tick.
			for (int i = 0; i < _settlerCount; i++)
				if (_settlers[i].Player == b.Player
				    && (_settlers[i].Kind == SettlerKind.Priest
				        || (_settlers[i].Task == SettlerTask.ToBarracks && _settlers[i].Destination is >= 0 and var destination
				            && _buildings[destination].Type == BuildingType.LargeTemple)))
					priests++;
			if (priests >= 6)
				continue;
			int region = CarrierRegions.RegionOf(b.Tile);
			int carrier = region == 0 ? -1
				: _idleCarriers[b.Player].FindNearest(b.Tile, int.MaxValue, CarrierRegions, region);
			if (carrier < 0)
				continue;
			ref Settler s = ref _settlers[carrier];
			_idleCarriers[b.Player].Remove(carrier);
			// The gold is taken when the carrier is picked. It is put back below if he can't start
			// the walk.
			b.TakeInput(Good.Gold);
			b.Recruiting = true;
			// 2520 ticks must pass between one temple's priests.
			b.NextPriestTick = Tick + 2520;
			MarkChanged(b);
			s.Destination = b.Id;
			s.JobGood = Good.Gold;
			if (TryStartWalk(carrier, ref s, b.Tile, SettlerTask.ToBarracks))
				continue;
			b.AddInput(Good.Gold);
			b.Recruiting = false;
			BecomeIdleCarrier(carrier, ref s);
		}
	}

	// A barracks with a weapon turns the nearest idle carrier into a soldier, taking his weapon,
	// the gold for his rank and, where armour is enabled and in stock, his armour.
	private void Recruit()
	{
		TrainPriests();
		foreach (var b in _consumers)
		{
			if (b.Type != BuildingType.Barracks || b.Recruiting || b.Stopped || b.Demolishing)
				continue;
			int swords = b.Input(Good.Sword);
			int bows = b.Input(Good.Bow);
			var special = MilitaryRules.SpecialGood(_factions[b.Player]);
			bool takes_bow = MilitaryRules.SpecialTakesBow(_factions[b.Player]);
			// A faction whose special arm needs a bow can only use it while a bow is in stock.
			bool special_arm = (bows > 0 || !takes_bow) && b.Input(special) > 0;
			if (swords + bows == 0 && !special_arm)
				continue;
			int region = CarrierRegions.RegionOf(b.Tile);
			int carrier = region == 0 ? -1
				: _idleCarriers[b.Player].FindNearest(b.Tile, int.MaxValue, CarrierRegions, region);
			if (carrier < 0)
				continue;
			// Without the special arm, the weapon taken is whichever of sword or bow is more
			// plentiful, with sword on a tie.
			Good? taken = !special_arm ? (bows > swords ? Good.Bow : Good.Sword) : takes_bow ? Good.Bow : null;   // null: the special arm needs no bow
			// The rank is capped by the gold on hand plus one. With no gold the rank is 1,
			// assuming rank 1 costs nothing.
			int rank = Math.Min(b.RecruitRank, b.Input(Good.Gold) + 1);
			bool armour_wanted = MilitaryRules.ArmourEnabled && b.Input(Good.Hide) >= 2;
			ref Settler s = ref _settlers[carrier];
			_idleCarriers[b.Player].Remove(carrier);
			if (taken is { } from)
				b.TakeInput(from);
			if (special_arm)
				b.TakeInput(special);
			for (int i = 0; i < MilitaryRules.GoldForRank(rank); i++)
				b.TakeInput(Good.Gold);
			for (int i = 0; armour_wanted && i < 2; i++)
				b.TakeInput(Good.Hide);
			b.Recruiting = true;
			MarkChanged(b);
			s.Destination = b.Id;
			s.JobGood = special_arm ? special : taken.Value;
			// The rank sits in the low two bits and bit value 4 marks armour. Rank 2 with armour
			// gives 6.
			s.Enlisting = rank | (armour_wanted ? MilitaryRules.ArmourBit : 0);
			if (TryStartWalk(carrier, ref s, b.Tile, SettlerTask.ToBarracks))
				continue;
			// Every good taken above is put back in the same amounts, so a failed walk leaves the
			// barracks stock as it was.
			if (taken is { } back)
				b.AddInput(back);
			if (special_arm)
				b.AddInput(special);
			for (int i = 0; i < MilitaryRules.GoldForRank(rank); i++)
				b.AddInput(Good.Gold);
			for (int i = 0; armour_wanted && i < 2; i++)
				b.AddInput(Good.Hide);
			b.Recruiting = false;
			s.Enlisting = 0;
			BecomeIdleCarrier(carrier, ref s);
		}
	}
}
