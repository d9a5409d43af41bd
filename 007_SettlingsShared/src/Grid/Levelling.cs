using System;
using System.Collections.Generic;
using System.Linq;
using Settlings.Shared.Game;

namespace Settlings.Shared.Grid;

/// <summary>
/// How a building's ground is levelled: the height its site settles at, the reshaping that takes,
/// and how hard the site is to build on.
/// </summary>
public static class Levelling {
	/// <summary>The most a footprint tile may be off the target for the site to count as easy</summary>
	public const int EasyLevelling = 4;
	/// <summary>The mean drop of a footprint off its target, in hundredths, below which a site counts
	/// as flat; SteepAverage is the mean at which it counts as steep, and SteepTile the drop of a
	/// single tile that makes it steep.</summary>
	public const int FlatAverage = 15;
	public const int SteepAverage = 50;
	public const int SteepTile = 3;

	/// <summary>Whether a building's site is levelled before it is built; mines and docks are taken as
	/// they stand</summary>
	public static bool NeedsLevelling(BuildingType type) => !BuildingRules.IsMine(type) && type != BuildingType.Dock;

	/// <summary>The one height a site's ground settles on: the mean of its footprint's altitudes,
	/// rounded to the nearest with halves rounded away from zero</summary>
	public static int Target(HexMap map, BuildingType type, Faction faction, HexCoord tile, int turn = 0) {
		int sum = 0;
		int count = 0;
		foreach (var spot in BuildingRules.Footprint(type, faction, tile, turn)) {
			sum += map.Altitude(spot);
			count++;
		}
		// Altitudes 3 and 4 give 3.5, which settles at 4; altitudes 3, 3 and 4 give 3.33, which
		// settles at 3.
		return (int)Math.Round((double)sum / count, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// Plans levelling a building's site: its footprint tiles take the target, and each ring of tiles
	/// outwards is brought to within three more steps of the target than the ring before it, stopping
	/// at the first ring that needs no change. When a work list is given, every tile to change is
	/// added to it with its new altitude. Returns false where a tile that would have to change is
	/// water, shallows or fixed; those tiles are left out of the work.
	/// </summary>
	public static bool Plan(HexMap map, BuildingType type, Faction faction, HexCoord tile, int target,
			int turn, Func<HexCoord, bool>? isFixed, List<(HexCoord Spot, int Altitude)>? work) {
		// The footprint set also records every tile already reached, so each tile is judged only
		// once, in the first ring to reach it.
		var footprint = BuildingRules.Footprint(type, faction, tile, turn).ToHashSet();
		var frontier = new List<HexCoord>(footprint.Count);
		foreach (var spot in footprint) {
			// Off-map footprint tiles are neither changed nor used to grow the rings.
			if (!map.Contains(spot)) {
				continue;
			}
			frontier.Add(spot);
			// the building's own tiles take the target
			if (map.Altitude(spot) != target) {
				work?.Add((spot, target));
			}
		}
		bool fits = true;
		var next = new List<HexCoord>();
		for (int reach = 1; frontier.Count > 0; reach++) {
			next.Clear();
			bool adjusted = false;
			// each ring outwards may stand three further from the target than the one before it
			int floor = Math.Max(0, target - reach * 3);
			int ceiling = Math.Min(HexMap.MaxAltitude, target + reach * 3);
			foreach (var spot in frontier) {
				var directions = HexDirections.All;
				for (int d = 0; d < directions.Length; d++) {
					var direction = directions[d];
					var neighbour = spot.Neighbor(direction);
					if (!map.Contains(neighbour) || !footprint.Add(neighbour)) {
						continue;
					}
					next.Add(neighbour);
					int altitude = map.Altitude(neighbour);
					int wanted = Math.Clamp(altitude, floor, ceiling);
					if (wanted == altitude) {
						continue;
					}
					// A blocked tile still counts as needing change, so the rings keep spreading
					// past it.
					adjusted = true;
					// A blocked tile doesn't end the plan: the rest of the work is still gathered,
					// and only the result turns false.
					if (map[neighbour] is Terrain.Water or Terrain.Shallows) {
						fits = false;
						continue;
					}
					if (isFixed?.Invoke(neighbour) == true) {
						fits = false;
						continue;
					}
					work?.Add((neighbour, wanted));
				}
			}
			// Rings beyond the first one that needs no change are never looked at, however steep
			// they are.
			if (!adjusted) {
				break;
			}
			(frontier, next) = (next, frontier);
		}
		return fits;
	}

	/// <summary>Whether a site lies wholly on the map and, where it needs levelling, can be levelled
	/// without touching water or fixed tiles</summary>
	public static bool IsGentleEnough(HexMap map, BuildingType type, Faction faction, HexCoord tile,
			int turn = 0, Func<HexCoord, bool>? isFixed = null) {
		// Target reads every footprint tile's altitude with checked access, so the whole footprint
		// must be on the map first.
		if (BuildingRules.Footprint(type, faction, tile, turn).Any(t => !map.Contains(t))) {
			return false;
		}
		return !NeedsLevelling(type) || Plan(map, type, faction, tile, Target(map, type, faction, tile, turn), turn, isFixed, null);
	}

	/// <summary>Whether a building's site is nearly level already: every footprint tile on the map and
	/// within EasyLevelling of the target, and every tile bordering the footprint within SteepTile of
	/// it</summary>
	public static bool IsEasy(HexMap map, BuildingType type, Faction faction, HexCoord tile, int turn = 0) {
		if (!NeedsLevelling(type)) {
			return true;
		}
		var footprint = BuildingRules.Footprint(type, faction, tile, turn).ToHashSet();
		if (footprint.Any(t => !map.Contains(t))) {
			return false;
		}
		int target = Target(map, type, faction, tile, turn);
		foreach (var spot in footprint) {
			if (Math.Abs(map.Altitude(spot) - target) > EasyLevelling) {
				return false;
			}
			var directions = HexDirections.All;
			for (int d = 0; d < directions.Length; d++) {
				var neighbour = spot.Neighbor(directions[d]);
				if (map.Contains(neighbour) && !footprint.Contains(neighbour)
						&& Math.Abs(map.Altitude(neighbour) - target) > SteepTile) {
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// How hard a building's ground is to build on, from how far its footprint tiles lie off the
	/// target: steep where any one tile is SteepTile or more off it or the mean drop reaches
	/// SteepAverage hundredths, flat where the mean drop is below FlatAverage hundredths, and some
	/// digging otherwise.
	/// </summary>
	public static Ground Grade(HexMap map, BuildingType type, Faction faction, HexCoord tile, int turn = 0) {
		if (!NeedsLevelling(type)) {
			return Ground.Flat;
		}
		int target = Target(map, type, faction, tile, turn);
		int total = 0, count = 0, worst = 0;
		foreach (var spot in BuildingRules.Footprint(type, faction, tile, turn)) {
			int drop = Math.Abs(map.Altitude(spot) - target);
			total += drop;
			worst = Math.Max(worst, drop);
			count++;
		}
		// Kept in whole numbers. Four tiles with drops 1, 0, 1, 0 total 200 against 50 × 4 = 200,
		// so the site is steep. Drops 1, 0, 0, 0 total 100, which is neither steep nor under 15 ×
		// 4 = 60, so it needs some digging.
		if (worst >= SteepTile || total * 100 >= SteepAverage * count) {
			return Ground.Steep;
		}
		return total * 100 < FlatAverage * count ? Ground.Flat : Ground.SomeDigging;
	}

	/// <summary>
	/// How many single steps of altitude the planned levelling of a site would change in all.
	/// </summary>
	public static int StepsLeft(HexMap map, BuildingType type, Faction faction, HexCoord tile, int target,
			int turn = 0, Func<HexCoord, bool>? isFixed = null) {
		var work = new List<(HexCoord Spot, int Altitude)>();
		// The result is ignored; blocked tiles are left out of the work, so their steps aren't
		// counted.
		Plan(map, type, faction, tile, target, turn, isFixed, work);
		int steps = 0;
		foreach (var change in work) {
			steps += Math.Abs(map.Altitude(change.Spot) - change.Altitude);
		}
		return steps;
	}
}
