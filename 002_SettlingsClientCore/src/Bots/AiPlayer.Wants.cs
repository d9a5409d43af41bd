/*
 * Decides what this bot should build and clears away its own buildings that no longer serve. Wants
 * lazily yields Want targets in priority order. Each target has a building type, a target count, a
 * placement function over the View and further arguments, and is gated by faction, the _profile
 * flags and current counts and stocks. AbandonCutOffSites demolishes unreachable construction
 * sites near the start. RetireWorkedOutMines demolishes mines that find nothing in reach and adds
 * their surroundings to _spent.
 */
namespace Settlings.Client.Core.Bots;

using System.Collections.Immutable;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

public sealed partial class AiPlayer : IBot
{
    /// <summary>
    /// The sequence is lazy, so each condition reads the view only when enumeration reaches it. One
    /// type can appear several times with rising target counts (second argument); for example,
    /// Woodcutter is yielded at 1, then 2, then at the scaled count further down.
    /// </summary>
    private IEnumerable<Want> Wants(View view)
    {
        var p = _profile;

        yield return new Want(BuildingType.Woodcutter, 1, TreeSpot, 0, true, false, null);
        yield return new Want(BuildingType.Sawmill, 1, v => Near(v, BuildingType.Sawmill, v.Start), 0, true, false, null);
        yield return new Want(BuildingType.Forester, 1, ForesterSpot, 0, true, false, null);
        yield return new Want(BuildingType.Stonecutter, 1, RockSpot, 0, true, false, null);
        yield return new Want(BuildingType.Storage, 1, v => Near(v, BuildingType.Storage, v.Start), 0, true, false, null);
        yield return new Want(BuildingType.Woodcutter, 2, TreeSpot, 0, true, false, null);
        yield return new Want(BuildingType.Forester, 2, ForesterSpot, 0, true, false, null);
        if (view.World.Faction == Faction.Desert)
            yield return new Want(BuildingType.Stonecutter, 2, RockSpot, 0, true, false, null);

        // A trade post is wanted only once Total reaches 15 and Partners yields at least one
        // entry.
        if (view.Total >= 15 && Partners(view.World).Any())
            yield return new Want(BuildingType.TradePost, 1, v => Near(v, BuildingType.TradePost, v.Start), 4, true, false, null);

        // Full-mining profiles ask for the coal mine before the food chain, and the mining block
        // below yields it again.
        if (p.Mining && p.FullMining)
            yield return new Want(BuildingType.CoalMine, 1, v => MineSpot(v, Resource.Coal), 0, false, false, v => Prospect(v, Resource.Coal));

        yield return new Want(BuildingType.GrainFarm, 1, FarmSpot, 4, true, false, null);
        yield return new Want(BuildingType.Waterworks, 1, v => WaterSpot(v, BuildingType.Waterworks), 4, true, false, NearestWater);
        yield return new Want(BuildingType.Mill, 1, v => Near(v, BuildingType.Mill, v.Start), 4, true, false, null);
        yield return new Want(BuildingType.Bakery, 1, v => Near(v, BuildingType.Bakery, v.Start), 4, true, false, null);

        if (view.World.Faction == Faction.Steppe)
        {
            yield return new Want(BuildingType.Ranch, 1, FarmSpot, 4, true, false, null);
            yield return new Want(BuildingType.Slaughterhouse, 1, v => Near(v, BuildingType.Slaughterhouse, v.Start), 4, true, false, null);
            if (p.Fishing && view.Stock(Good.Meat) < 20)
                yield return new Want(BuildingType.HunterHut, 1, GameSpot, 4, true, false, null);
        }

        if (view.Total >= 24)
            yield return new Want(BuildingType.Storage, 2, v => Near(v, BuildingType.Storage, v.Start), 4, true, false, null);

        // When the view reports a tile far from stores, the target is one more storage than
        // currently counted, placed by StoreTowards toward that tile. Each time this holds, the
        // target rises by one.
        if (view.FarFromStores is HexCoord far)
            yield return new Want(BuildingType.Storage, view.Count(BuildingType.Storage) + 1, v => StoreTowards(v, far), 0, true, false, null);

        if (p.Mining)
        {
            yield return new Want(BuildingType.CoalMine, 1, v => MineSpot(v, Resource.Coal), 0, false, false, v => Prospect(v, Resource.Coal));
            yield return new Want(BuildingType.IronMine, 1, v => MineSpot(v, Resource.Iron), 0, false, false, v => Prospect(v, Resource.Iron));
            yield return new Want(BuildingType.Ranch, 1, FarmSpot, 4, true, false, null);
            yield return new Want(BuildingType.Slaughterhouse, 1, v => Near(v, BuildingType.Slaughterhouse, v.Start), 4, true, false, null);
            if (p.Fishing && view.Count(BuildingType.Bakery) > 0)
                yield return new Want(BuildingType.Fisher, 1, FishSpot, 6, true, false, NearestFish);
            if (p.Fishing && view.Count(BuildingType.Bakery) > 0)
                yield return new Want(BuildingType.HunterHut, 1, GameSpot, 6, true, false, null);

            if (view.Count(BuildingType.IronMine) > 0)
                yield return new Want(BuildingType.IronSmelter, 1, v => Near(v, BuildingType.IronSmelter, v.Start), 4, true, false, null);

            if (view.Count(BuildingType.IronSmelter) > 0)
            {
                yield return new Want(BuildingType.Toolsmith, 1, v => Near(v, BuildingType.Toolsmith, v.Start), 4, true, false, null);
                yield return new Want(BuildingType.Weaponsmith, 1, v => Near(v, BuildingType.Weaponsmith, v.Start), 4, true, false, null);
                yield return new Want(BuildingType.Barracks, 1, v => Near(v, BuildingType.Barracks, v.Start), 4, true, false, null);
            }

            // A dock requires the full-mining flag, a barracks and a map that SeaMap accepts.
            if (p.FullMining && view.Count(BuildingType.Barracks) > 0 && SeaMap(view.World))
                yield return new Want(BuildingType.Dock, 1, DockSpot, 6, true, false, null);

            if (view.Count(BuildingType.Barracks) > 0 && p.FullMining)
            {
                if (view.World.Faction == Faction.Desert)
                {
                    yield return new Want(BuildingType.SunflowerFarm, 1, FarmSpot, 4, true, false, null);
                    yield return new Want(BuildingType.OilPress, 1, v => Near(v, BuildingType.OilPress, v.Start), 4, true, false, null);
                }

                yield return new Want(BuildingType.IronMine, 2, v => MineSpot(v, Resource.Iron), 0, false, false, v => Prospect(v, Resource.Iron));
                yield return new Want(BuildingType.IronSmelter, 2, v => Near(v, BuildingType.IronSmelter, v.Start), 6, true, false, null);
                // Coal target is twice the iron mine count, at least 2 and capped at 4. With 0 or
                // 1 iron mines it is 2, with 2 it is 4, and with 3 it is min(4, 6) = 4.
                yield return new Want(BuildingType.CoalMine, Math.Min(4, 2 * Math.Max(1, view.Count(BuildingType.IronMine))),
                    v => MineSpot(v, Resource.Coal), 0, false, false, v => Prospect(v, Resource.Coal));

                // The second tier of the grain, mill and bakery chain waits until three coal mines
                // exist.
                if (view.Count(BuildingType.CoalMine) >= 3)
                {
                    yield return new Want(BuildingType.GrainFarm, 3, FarmSpot, 6, true, false, null);
                    yield return new Want(BuildingType.Mill, 2, v => Near(v, BuildingType.Mill, v.Start), 6, true, false, null);
                    yield return new Want(BuildingType.Bakery, 2, v => Near(v, BuildingType.Bakery, v.Start), 6, true, false, null);
                }

                if (view.World.Faction == Faction.Desert)
                {
                    yield return new Want(BuildingType.Brewery, 1, v => Near(v, BuildingType.Brewery, v.Start), 6, true, false, null);
                    yield return new Want(BuildingType.Ranch, 2, FarmSpot, 6, true, false, null);
                }
                else
                {
                    yield return new Want(BuildingType.Beehive, 1, MeadowSpot, 6, true, false, null);
                    yield return new Want(BuildingType.Brewery, 1, v => Near(v, BuildingType.Brewery, v.Start), 6, true, false, null);
                }

                yield return new Want(BuildingType.ForestTemple, 1, v => Near(v, BuildingType.ForestTemple, v.Start), 6, true, false, null);
                yield return new Want(BuildingType.LargeTemple, 1, v => Near(v, BuildingType.LargeTemple, v.Start), 8, true, false, null);

                if (p.Ranks)
                {
                    // Unlike the other mines, the gold mine passes Deposit rather than Prospect as
                    // its last argument.
                    yield return new Want(BuildingType.GoldMine, 1, v => MineSpot(v, Resource.Gold), 0, false, false, v => Deposit(v, Resource.Gold));
                    if (view.Count(BuildingType.GoldMine) > 0)
                        yield return new Want(BuildingType.GoldSmelter, 1, v => Near(v, BuildingType.GoldSmelter, v.Start), 6, true, false, null);
                }
            }
        }

        // The stonecutter target is 1 + Total/15 in integer division, capped at 3. Total 14 gives
        // 1, 15 gives 2, and 45 gives min(3, 4) = 3. Mining profiles get this only after a
        // barracks exists.
        if (!p.Mining || view.Count(BuildingType.Barracks) > 0)
            yield return new Want(BuildingType.Stonecutter, Math.Min(3, 1 + view.Total / 15), RockSpot, 0, true, false, null);

        // Since && binds tighter than ||, a stone mine is wanted when a barracks exists, or when a
        // finished toolsmith exists and stone stock is below 15.
        if (p.Mining && p.FullMining
            && (view.Count(BuildingType.Barracks) > 0
                || view.Finished(BuildingType.Toolsmith) > 0 && view.Stock(Good.Stone) < 15))
            yield return new Want(BuildingType.StoneMine, 1, v => MineSpot(v, Resource.Stone), 0, false, false, v => Prospect(v, Resource.Stone));

        // Scale the woodcutter count by how much slower this faction's woodcutter works than the base recipe.
        int woodcutters = Math.Min(p.Woodcutters, 2 + view.Total / 8);
        // The starting count is the smaller of the profile cap and 2 + Total/8. For example, Total
        // 20 with a cap of 6 gives 4.
        int factionTicks = FactionRules.WorkTicks(BuildingType.Woodcutter, view.World.Faction);
        int baseTicks = ProductionRules.For(BuildingType.Woodcutter).WorkTicks;
        // This is ceiling division of count × faction ticks by base ticks, floored at 2. With 4
        // woodcutters, faction 15 ticks and base 10, the result is (60 + 9) / 10 = 6. A faster
        // faction at 5 ticks gives (20 + 9) / 10 = 2.
        woodcutters = Math.Max(2, (woodcutters * factionTicks + baseTicks - 1) / baseTicks);
        // Applied after scaling, so a mining profile without a barracks never exceeds 3
        // woodcutters.
        if (p.Mining && view.Count(BuildingType.Barracks) == 0)
            woodcutters = Math.Min(woodcutters, 3);

        yield return new Want(BuildingType.Woodcutter, woodcutters, TreeSpot, 0, true, false, null);
        // Foresters match woodcutters one for one, and sawmills are half rounded up; 5 woodcutters
        // give 3 sawmills.
        yield return new Want(BuildingType.Forester, woodcutters, ForesterSpot, 0, true, false, null);
        yield return new Want(BuildingType.Sawmill, (woodcutters + 1) / 2, v => Near(v, BuildingType.Sawmill, v.Start), 0, true, false, null);

        // Once a smelter stands, full-mining profiles raise coal, grain and waterworks to two
        // each. This waterworks want passes null where the first one passed NearestWater.
        if (p.Mining && p.FullMining && view.Count(BuildingType.IronSmelter) > 0)
        {
            yield return new Want(BuildingType.CoalMine, 2, v => MineSpot(v, Resource.Coal), 0, false, false, v => Prospect(v, Resource.Coal));
            yield return new Want(BuildingType.GrainFarm, 2, FarmSpot, 6, true, false, null);
            yield return new Want(BuildingType.Waterworks, 2, v => WaterSpot(v, BuildingType.Waterworks), 6, true, false, null);
        }
    }

    /// <summary>
    /// The LandMap is built only on sea maps; otherwise land stays null and the island check below
    /// is skipped.
    /// </summary>
    private void AbandonCutOffSites(View view)
    {
        LandMap? land = SeaMap(view.World) ? Land(view.World) : null;
        foreach (var site in view.OwnSites)
        {
            // Skips sites already being demolished, sites farther than LandRadius from the start
            // whether reachable or not, and sites the road network reaches.
            if (site.Demolishing || HexCoord.Distance(site.Tile, view.Start) > LandRadius || view.Reaches(site.Tile))
                continue;
            // A site on another island is reached by ship, not by road.
            if (land != null && land.IslandOf(site.Tile) != land.IslandOf(view.Start))
                continue;
            // The demolish request goes out for every site that passes the filters; nothing here
            // waits for or checks its outcome.
            _client.Demolish(site.Tile);
            // The time is logged in whole minutes, truncated by integer division. At 20 ticks per
            // second, tick 7300 is 365 s and logs 6m.
            History.Add($"{view.World.Tick / TicksPerSecond / 60}m abandon cut-off {site.Type} {site.Tile}");
        }
    }

    /// <summary>
    /// Demolishes this player's finished mines whose work problem is NothingInReach.
    /// </summary>
    private void RetireWorkedOutMines(View view)
    {
        foreach (var building in view.World.Buildings.Values)
        {
            // Skips other players' buildings, construction sites, buildings already demolishing
            // and any building with a different or no problem.
            if (building.Player != view.World.PlayerId || building.IsSite || building.Demolishing
                || building.Problem != WorkProblem.NothingInReach)
                continue;
            var recipe = ProductionRules.For(building.Type);
            // Types without a recipe, and recipes of any style other than Mine, are left standing.
            if (recipe is null || recipe.Style != WorkStyle.Mine)
                continue;
            _client.Demolish(building.Tile);
            // Adds the tiles Spots.Ring returns for the mine tile and its recipe radius to _spent.
            // As a set union, tiles already present are not added twice.
            _spent.UnionWith(Spots.Ring(building.Tile, recipe.Radius));
            History.Add($"{view.World.Tick / TicksPerSecond / 60}m worked out {building.Type} {building.Tile}");
        }
    }
}
