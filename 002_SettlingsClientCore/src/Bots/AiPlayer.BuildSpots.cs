/*
 * Chooses tiles for the bot's buildings, geologists and scouts. Candidate tiles come from
 * Spots.Ring around a centre or from the player's own tiles, and the first one that passes a
 * filter is taken; Fits is the shared build test. The scoring helpers pass a per-tile score to
 * Best and return int.MinValue when a tile falls below a threshold. Otherwise the score rewards
 * resources in the work radius and subtracts distance from the start. NextToSurvey and
 * WorthSurveying share _surveyed and _seamAims, and Scout cycles waypoints through _scoutsSent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core.Bots;

public sealed partial class AiPlayer : IBot
{
    /// <summary>
    /// Tries geologist targets in priority order and returns null if none qualify. First, if the
    /// profile mines and no iron mine (then no coal mine) exists and MineSpot finds nothing, it
    /// takes a mountain tile near the closest deposit marker of that resource. Next comes any own
    /// tile worth surveying. Last comes a foreign or unowned tile SurveyBeyond away from an own
    /// border tile.
    /// </summary>
    private HexCoord? NextToSurvey(View view)
    {
        var world = view.World;
        foreach (var (resource, type) in new[] { (Resource.Iron, BuildingType.IronMine), (Resource.Coal, BuildingType.CoalMine) })
        {
            if (_profile.Mining && view.Count(type) <= 0)
            {
                if (!MineSpot(view, resource).HasValue)
                {
                    int reach = ProductionRules.For(type).Radius;
                    // Markers are ordered by distance from the start, with ties broken by Y and
                    // then X, so equal cases always resolve the same way.
                    foreach (var m in world.Markers.Where(m => m.Value.Deposit == resource).OrderBy(m => HexCoord.Distance(m.Key, view.Start)).ThenBy(m => m.Key.Y).ThenBy(m => m.Key.X).Select(m => m.Key))
                    {
                        var spot = Spots.Ring(m, reach).Where(WorthSurveying).Cast<HexCoord?>().FirstOrDefault();
                        if (spot.HasValue)
                        {
                            var patch = spot.Value;
                            // Stamping the patch's neighbourhood with a future tick makes
                            // WorthSurveying reject those tiles until SeamAimTicks have passed, so
                            // later calls move on to other tiles instead of re-picking this patch.
                            foreach (var p in Spots.Ring(patch, 1)) _seamAims[p] = world.Tick + SeamAimTicks;
                            return patch;
                        }
                    }
                }
            }
        }
        foreach (var tile in view.OwnTiles)
            if (WorthSurveying(tile)) return tile;
        foreach (var tile in view.OwnTiles)
        {
            if (OnBorder(world, tile))
            {
                var edge = Spots.Ring(tile, SurveyBeyond).Where(t => world.Map.Contains(t) && world.OwnerOf(t) != world.PlayerId).Cast<HexCoord?>().FirstOrDefault();
                if(edge.HasValue){return edge;}
            }
        }
        return null;
    }

    /// <summary>Whether a geologist would find something new at a tile: mountain not yet surveyed nor aimed at lately.</summary>
    private bool WorthSurveying(HexCoord tile)
    {
        var world = _client.World!;
        // A tile that was never aimed at reads as tick 0 from _seamAims, so it passes as soon as
        // the other tests hold.
        return world.Map.Contains(tile) && world.Map[tile] == Terrain.Mountain && !_surveyed.Contains(tile)
            && _seamAims.GetValueOrDefault(tile) <= world.Tick;
    }

    /// <summary>
    /// True when any in-map neighbour belongs to another player or to no one; neighbours off the
    /// map are ignored.
    /// </summary>
    private static bool OnBorder(ClientWorld world, HexCoord tile)
    {
        foreach (var direction in HexDirections.All)
        {
            var n = tile + HexDirections.Offset(direction);
            if (world.Map.Contains(n) && world.OwnerOf(n) != world.PlayerId) return true;
        }
        return false;
    }

    private void Scout(View view)
    {
        var world = view.World;
        // No scout is sent while any enemy building is currently seen rather than only remembered.
        if (!_profile.Scouts || world.Tick < FirstScoutTicks || world.Tick < world.ScoutReadyTick(world.PlayerId)
            || view.Enemies.Any(b => !b.Remembered)) return;
        var map = world.Map;
        // Mirrors the start through both axes: on a 100×80 map, a start in column 10 with Y 5
        // gives At(89, 74).
        var far = map.At(map.Width - 1 - map.ColumnOf(view.Start), map.Height - 1 - view.Start.Y);
        HexCoord[] waypoints =
        {
            far,
            map.At((map.Width - 1) / 2, (map.Height - 1) / 2),
            map.At(map.Width - 1 - map.ColumnOf(view.Start), view.Start.Y),
            map.At(map.ColumnOf(view.Start), map.Height - 1 - view.Start.Y),
        };
        // The closest known enemy building is preferred, with ties going to the lower Id;
        // otherwise the waypoints are visited in turn.
        var target = view.Enemies.Count > 0
            ? view.Enemies.OrderBy(b => HexCoord.Distance(b.Tile, view.Start)).ThenBy(b => b.Id).First().Tile
            : waypoints[_scoutsSent % waypoints.Length];
        var land = Land(world);
        var home = land.IslandOf(view.Start);
        // The counter advances even when no spot is found, so the next attempt moves to the next
        // waypoint.
        _scoutsSent++;
        // Keeps only passable tiles on the start's island, so the scout can walk to its goal.
        var spot = Spots.Ring(target, 16).Where(t => world.Map.Contains(t) && TerrainRules.IsPassable(world.Map[t]) && land.IslandOf(t) == home).Cast<HexCoord?>().FirstOrDefault();
        if (spot is not HexCoord s) return;
        _client.SendScout(s, false);
        // Uses integer division, so the logged time is whole minutes since tick 0.
        History.Add($"{world.Tick / TicksPerSecond / 60}m scout {s}");
    }

    private HexCoord? Unsurveyed(View view) =>
        view.OwnTiles.Where(t => view.World.Map[t] == Terrain.Mountain && !Surveyed(view, t)).Cast<HexCoord?>().FirstOrDefault();

    /// <summary>
    /// Counts as surveyed if recorded in _surveyed or if any deposit marker lies on the ring of
    /// SurveyRadius around the tile.
    /// </summary>
    private bool Surveyed(View view, HexCoord tile) =>
        _surveyed.Contains(tile) || Spots.Ring(tile, SurveyRadius).Any(t => view.World.Markers.ContainsKey(t));

    private bool Fits(View view, BuildingType type, HexCoord tile)
    {
        // Any entry in _refusedUntil blocks the tile, whatever tick it stores.
        if (_refusedUntil.ContainsKey(tile)) return false;
        // Military buildings and mines are exempt from the keep-clear zone; every other type must
        // stay more than KeepClearRadius away from it.
        if (_keepClear is HexCoord keep && !MilitaryRules.IsMilitary(type) && !BuildingRules.IsMine(type) && HexCoord.Distance(tile, keep) <= KeepClearRadius) return false;
        // Also rejects footprints that overlap a pending order, passing that order's turn from
        // _pendingTurn, which defaults when none is stored.
        return view.Reaches(tile) && view.World.CanBuildAt(tile, type) && Levelling.IsEasy(view.World.Map, type, view.World.Faction, tile)
            && _pending.All(p => !BuildingRules.FootprintsOverlap(p.Value.Type, view.World.Faction, p.Value.Tile, type, view.World.Faction, tile,
                _pendingTurn.GetValueOrDefault(p.Key)));
    }

    private HexCoord? Near(View view, BuildingType type, HexCoord around)
    {
        // Searching around the start walks the player's own tiles instead of a ring.
        var spiral = around == view.Start ? view.OwnTiles : Spots.Ring(around, SearchRadius);
        foreach (var tile in spiral)
            if (Fits(view, type, tile)) return tile;
        return null;
    }

    private HexCoord? StoreTowards(View view, HexCoord far)
    {
        // Starts from the store closest to the far tile.
        var behindUs = view.Stores.MinBy(s => HexCoord.Distance(s, far));
        var reaches = HexCoord.Distance(behindUs, far);
        var toward = far - behindUs;
        // Caps the step at 68. With a Distance of 136 the scale is 0.5, so the aim lands halfway
        // along the offset. At 40 or less the scale is 1 and the aim is the far tile itself.
        // Max(1, …) avoids dividing by zero when a store already sits on the far tile.
        var reach = Math.Min(1.0, 68.0 / Math.Max(1, reaches));
        var spot = behindUs + new HexCoord((int)Math.Round(toward.X * reach), (int)Math.Round(toward.Y * reach));
        foreach (var tile in Spots.Ring(spot, 16))
            if (HexCoord.Distance(tile, behindUs) <= 76 && Fits(view, BuildingType.Storage, tile)) return tile;
        return null;
    }
    private HexCoord? TreeSpot(View view)
    {
        int reach = ProductionRules.For(BuildingType.Woodcutter).Radius;
        var others = view.Own(BuildingType.Woodcutter).ToList();
        return Best(view, BuildingType.Woodcutter, tile =>
        {
            int trunks = 0;
            foreach (var t in Spots.Ring(tile, reach))
                if (view.World.Trees.TryGetValue(t, out int r) && r <= view.World.Tick && others.All(o => HexCoord.Distance(o, t) > reach)) trunks++;
            // For example, 20 free trunks at distance 7 score 193, while 15 trunks are ruled out.
            return trunks < 16 ? int.MinValue : trunks * 10 - HexCoord.Distance(tile, view.Start);
        });
    }
    private HexCoord? ForesterSpot(View view)
    {
        var foresters = view.Own(BuildingType.Forester).ToList();
        // Woodcutters with the fewest foresters within 12 come first; the forester must stand at
        // least 6 away from the woodcutter.
        foreach (var wood in view.Own(BuildingType.Woodcutter).OrderBy(w => foresters.Count(f => HexCoord.Distance(f, w) <= 12)))
            foreach (var tile in Spots.Ring(wood, 10))
                if (HexCoord.Distance(tile, wood) >= 6 && Fits(view, BuildingType.Forester, tile)) return tile;
        return null;
    }
    private HexCoord? RockSpot(View view)
    {
        int reach = ProductionRules.For(BuildingType.Stonecutter).Radius;
        return Best(view, BuildingType.Stonecutter, tile =>
        {
            int stone = 0;
            foreach (var t in Spots.Ring(tile, reach)) stone += view.World.Rocks.GetValueOrDefault(t).Stone;
            // Sums Stone over the work ring and subtracts the distance from the start, so a bigger
            // quarry outweighs a nearer one.
            return stone <= 0 ? int.MinValue : stone - HexCoord.Distance(tile, view.Start);
        });
    }
    private HexCoord? WaterSpot(View view, BuildingType type)
    {
        int reach = ProductionRules.For(type).Radius;
        return Best(view, type, tile =>
        {
            int shore = 0;
            foreach (var t in Spots.Ring(tile, reach))
                if (view.World.Map.Contains(t) && (view.World.Map[t] == Terrain.Shallows || view.World.Map[t] == Terrain.Water)) shore++;
            // Water and shallows tiles weigh four points each against one point per tile of
            // distance.
            return shore <= 0 ? int.MinValue : shore * 4 - HexCoord.Distance(tile, view.Start);
        });
    }
    private HexCoord? FishSpot(View view)
    {
        int reach = ProductionRules.For(BuildingType.Fisher).Radius;
        return Best(view, BuildingType.Fisher, tile =>
        {
            int shore = WorkAreas.FishInReach(view.World.Map, tile, reach).Fish;
            return shore < FishWorthFishing ? int.MinValue : shore * 2 - HexCoord.Distance(tile, view.Start);
        });
    }
    private HexCoord? GameSpot(View view)
    {
        var world = view.World;
        var hut = ProductionRules.For(BuildingType.HunterHut);
        int reach = hut.Radius;
        // Takes the current positions of visible animals of the hut's beast kind; the search is
        // skipped if fewer than GameWorthHunting are seen at all.
        var deer = world.Settlers.Values.Where(s => BeastRules.BeastOf(s.Kind) is Beast beast && beast == hut.Beast)
            .Select(s => s.TileAt(world.Map, world.Tick)).Where(world.IsSeen).ToList();
        if (deer.Count < GameWorthHunting) return null;
        return Best(view, BuildingType.HunterHut, tile =>
        {
            int near = deer.Count(d => HexCoord.Distance(d, tile) <= reach);
            return near < GameWorthHunting ? int.MinValue : near * 3 - HexCoord.Distance(tile, view.Start);
        });
    }
    private static HexCoord? NearestFish(View view)
    {
        var map = view.World.Map;
        // Returns the first water tile within 90 of the start holding at least two fish and owned
        // by no one (negative owner) or by this player.
        foreach (var t in Spots.Ring(view.Start, 90))
            if (map.Contains(t) && map[t] == Terrain.Water && map.Fish(t) >= 2)
            {
                int owner = view.World.OwnerOf(t);
                if (owner < 0 || owner == view.World.PlayerId) return t;
            }
        return null;
    }

    private HexCoord? MeadowSpot(View view)
    {
        int reach = ProductionRules.For(BuildingType.Beehive).Radius;
        return Best(view, BuildingType.Beehive, tile =>
        {
            int meadow = Spots.Ring(tile, reach).Count(t => view.World.Map.Contains(t) && TerrainRules.Info(view.World.Map[t]).Bees);
            // Needs at least 32 bee tiles; distance counts double here.
            return meadow < 32 ? int.MinValue : meadow - 2 * HexCoord.Distance(tile, view.Start);
        });
    }
    private HexCoord? FarmSpot(View view)
    {
        int reach = ProductionRules.For(BuildingType.GrainFarm).Radius;
        return Best(view, BuildingType.GrainFarm, tile =>
        {
            int soil = 0;
            foreach (var t in Spots.Ring(tile, reach))
                if (view.World.Map.Contains(t) && TerrainRules.Info(view.World.Map[t]).CropGrowthPercent >= 100
                    && view.World.BuildingAt(t) == null && !view.World.Trees.ContainsKey(t)) soil++;
            return soil < 80 ? int.MinValue : soil - 2 * HexCoord.Distance(tile, view.Start);
        });
    }
}
