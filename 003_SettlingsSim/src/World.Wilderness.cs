using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

public sealed partial class World
{
	public IEnumerable<(HexCoord Home, int Size, int Alive)> Herds() => _herds.Select(h => (h.Home, h.Size, h.Alive));

	/// <summary>The kind each herd keeps, in id order.</summary>
	public IEnumerable<Beast> HerdBeasts() => _herds.Select(h => h.Beast);

	/// <summary>
	/// Places a herd of a kind that lives wild around its home and births its members on the open
	/// cells nearest to it. Returns the herd's id, or -1 when the home isn't open ground.
	/// </summary>
	public int AddHerd(HexCoord home, int size, Beast beast = Beast.Deer)
	{
		var wild = BeastRules.Of(beast).Wild
			?? throw new ArgumentException($"{beast} doesn't live wild (beasts/{beast}.json has no \"wild\")", nameof(beast));
		if (!_map.Contains(home) || !OpenForGame(home)) return -1;
		var id = _herds.Count;
		// The regrowth clock starts stopped and runs only after a death.
		_herds.Add(new Herd { Home = home, Beast = beast, Wild = wild, Size = size, NextBirthTick = int.MaxValue });
		for (var n = 0; n < size; n++)
			if (BirthSpot(_herds[id], n) is { } place) Born(id, place);
		return id;
	}

	private bool OpenForGame(HexCoord tile)
	{
		var index = _map.IndexOf(tile);
		var cell = _map[tile];
		return TerrainRules.IsPassable(cell) && cell != Terrain.Snow
			&& _footprintAt[index] == 0 && _rockAt[index] == 0 && !_obstacles.IsBlocked(tile);
	}

	/// <summary>
	/// The <paramref name="nth"/> open cell around the herd's home, ring by ring outward, counting
	/// only cells joined to the home by passable ground; null when the herd's range holds no such cell.
	/// </summary>
	private HexCoord? BirthSpot(Herd herd, int nth)
	{
		var skipped = 0;
		for (var radius = 0; radius <= herd.Wild.Range; radius++)
			foreach (var tile in Ring(herd.Home, radius))
				if (_map.Contains(tile) && OpenForGame(tile) && _regions.Connected(tile, herd.Home) && skipped++ == nth) return tile;
		return null;
	}

	private static IEnumerable<HexCoord> Ring(HexCoord center, int radius)
	{
		for (var dy = -radius; dy <= radius; dy++)
			for (var dx = -radius; dx <= radius; dx++)
			{
				var tile = center + new HexCoord(dx, dy);
				if (HexCoord.Distance(center, tile) == radius) yield return tile;
			}
	}

	private void Born(int herd, HexCoord tile)
	{
		var wild = _herds[herd].Wild;
		var child = Spawn(wild.Kind, Wildlife.Owner, tile, -1);
		ref var young = ref _settlers[child];
		// Each newborn wakes at a random moment, so the herd doesn't move in step.
		young.Herd = herd;
		// For example, a maximum graze of 5 seconds spreads first wakes over 1 to 70 ticks, at 14
		// ticks per second.
		young.WakeTick = Tick + 1 + _wildRandom.Next(wild.GrazeMaxSeconds * Rules.TicksPerSecond);
		_herds[herd].Alive++;
	}

	private void LiveWild(int id, ref Settler s, bool wander)
	{
		if (wander && Wander(id, ref s)) return;
		var wild = _herds[s.Herd].Wild;
		// Grazes for a random number of seconds between the kind's minimum and maximum.
		var seconds = _wildRandom.Next(wild.GrazeMinSeconds, wild.GrazeMaxSeconds + 1);
		StartWork(id, ref s, seconds * Rules.TicksPerSecond, SettlerTask.Graze);
	}

	private bool Wander(int id, ref Settler s)
	{
		var home = _herds[s.Herd].Home;
		var wild = _herds[s.Herd].Wild;
		for (var tries = 0; tries < 6; tries++)
		{
			var dx = _wildRandom.Next(-wild.WanderSteps, wild.WanderSteps + 1);
			var dy = _wildRandom.Next(-wild.WanderSteps, wild.WanderSteps + 1);
			var target = s.Tile + new HexCoord(dx, dy);
			// Targets must stay within the herd's range of home and on ground joined to where the
			// animal stands.
			if (target == s.Tile || !_map.Contains(target) || HexCoord.Distance(home, target) > wild.Range
				|| HexCoord.Distance(s.Tile, target) > wild.WanderSteps || !OpenForGame(target) || !_regions.Connected(s.Tile, target)) continue;
			// Only a walk that actually started counts as wandering.
			if (TryStartWalk(id, ref s, target, SettlerTask.Wander) && s.State == SettlerState.Walking) return true;
		}
		return false;
	}

	internal void KillSettler(int id) => Kill(id, ref _settlers[id]);

	/// <summary>A death starts the herd's regrowth clock if it was stopped.</summary>
	private void WildDied(in Settler s)
	{
		var herd = _herds[s.Herd];
		herd.Alive--;
		// A death while the clock already runs doesn't push the next birth later.
		if (herd.NextBirthTick == int.MaxValue)
			herd.NextBirthTick = Tick + herd.Wild.RegrowSeconds * Rules.TicksPerSecond;
	}

	/// <summary>
	/// When a herd's clock runs out and it is below its size, one animal is born near its home if no
	/// building stands close by; the clock restarts while the herd is still short.
	/// </summary>
	private void RegrowHerds()
	{
		for (var id = 0; id < _herds.Count; id++)
		{
			var herd = _herds[id];
			if (Tick < herd.NextBirthTick) continue;
			// One of the first three open cells is picked, so births don't always land on the same
			// cell.
			if (herd.Alive < herd.Size && Quiet(herd.Home, herd.Wild.QuietRadius) && BirthSpot(herd, _wildRandom.Next(3)) is { } at)
				Born(id, at);
			// A full herd stops its clock; a still short one, including one where no birth
			// happened, waits a full regrowth period again.
			herd.NextBirthTick = herd.Alive < herd.Size ? Tick + herd.Wild.RegrowSeconds * Rules.TicksPerSecond : int.MaxValue;
		}
	}

	/// <summary>True when no building other than a tower stands within the quiet radius of the home.</summary>
	private bool Quiet(HexCoord home, int quietRadius)
	{
		foreach (var building in _buildings)
			if (!building.Removed && building.Type != BuildingType.SmallTower && HexCoord.Distance(building.Tile, home) <= quietRadius) return false;
		return true;
	}

	/// <summary>
	/// Adds the wildlife's random state, the herds and each wild animal's herd to the world hash.
	/// </summary>
	private void HashWildlife(ref Fnv1a hash)
	{
		hash.Add(_wildRandom.State);
		// Home cell, size, alive count and next birth tick are folded into one value per herd.
		foreach (var herd in _herds) hash.Add(_map.IndexOf(herd.Home) ^ (herd.Size << 24) ^ (herd.Alive << 28) ^ (herd.NextBirthTick << 3));
		// Id in the high bits and herd in the low 12, so which animal belongs to which herd
		// changes the hash.
		for (var id = 0; id < _settlerCount; id++) if (Wildlife.IsWild(_settlers[id].Kind)) hash.Add((id << 12) | _settlers[id].Herd);
	}
}
