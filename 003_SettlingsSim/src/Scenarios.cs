using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>
/// The generator: paints the terrain, raises the mountain ranges, lakes and rivers, scatters forest,
/// stone and ore over the map, and lays out each player's start. Fully determined by the seed.
/// </summary>
public static class Scenarios
{
    /// <summary>How far a player's starting forest is from their start, in hexes.</summary>
    public static readonly HexCoord StartForest = new(4, 14);

    /// <summary>Where a player's starting quarry lies, relative to their start.</summary>
    public static readonly HexCoord StartQuarry = new(-14, -6);

    /// <summary>How far a player's mountain is from their start.</summary>
    public const int StartMountainDistance = 40;

    /// <summary>The most a mountain patch of a range is across.</summary>
    public const int StartMountainRadius = 10;

    /// <summary>How far the yard around a start reaches, which the rivers keep out of.</summary>
    public const int StartYardRadius = 14;

    /// <summary>How far from a player's start their lake lies, opposite their mountain.</summary>
    public const int StartLakeDistance = 32;

    /// <summary>How far across that lake is.</summary>
    public const int StartLakeRadius = 6;

    /// <summary>How many tiles of map there are per wood.</summary>
    public const int WoodTiles = 10000;

    /// <summary>How many tiles of map there are per stone field.</summary>
    public const int StoneFieldTiles = 16000;

    /// <summary>How many tiles of map there are per meadow patch.</summary>
    public const int MeadowTiles = 6000;

    public const int StoneFieldSpacing = 3;

    /// <summary>Of the tiles with stone deposits, the percentage that get a rock.</summary>
    private const int ScreeRockPercent = 12;

    public const int StartForestReach = 20;

    /// <summary>How far around each start no starting forest grows.</summary>
    private const int StartForestClear = 9;

    /// <summary>The smallest rock of a starting quarry.</summary>
    private const int QuarryStone = 20;

    /// <summary>How far from a start its meadow patch lies.</summary>
    private const int StartMeadowDistance = 12;

    /// <summary>
    /// Shorthand for a spec with only the size, players, seed, forest density and sandbox flag set;
    /// every other field keeps its default, so there are no factions, edges or teams and the map
    /// kind is the default one.
    /// </summary>
    public static Scenario Generate(int width, int height, int players, ulong seed, double forestDensity = ScenarioSpec.DefaultForestDensity, bool sandbox = false)
        => Generate(new ScenarioSpec(width, height, players, seed, forestDensity, sandbox));

    /// <summary>Turns meadow into woodland where trees crowd or the ground is steep, and lays patches of
    /// lush meadow on open ground - some scattered, preferring the water's side, and one near each start.
    /// Nothing inside <paramref name="clearRadius"/> of a start changes, except the start's own patch.</summary>
    private static void GrassKinds(HexMap map, World world, IReadOnlyList<HexCoord> starts, int clearRadius, ulong seed)
    {
        // A generator of its own, so grass draws never shift the sequence used by the main
        // generation, and this pass gives the same result for the same seed.
        var random = new Pcg32(seed, 41);
        bool NearAStart(HexCoord tile, int radius) => starts.Any(s => HexCoord.Distance(s, tile) <= radius);

        // First guess at woodland: meadow with six or more trees within four tiles always counts,
        // three to five counts 60% of the time, and so does any tile at least two altitude steps
        // off a neighbour.
        var wood = new bool[map.TileCount];
        for (var i = 0; i < map.TileCount; i++)
        {
            var tile = map.CoordOf(i);
            // Tiles inside the clear radius stay false here and in the smoothing below, so the
            // yard around each start stays meadow.
            if (map[tile] != Terrain.Meadow || NearAStart(tile, clearRadius)) continue;
            var crowd = TreesWithin(tile, 4);
            wood[i] = crowd >= 6 || (crowd >= 3 && random.Next(100) < 60) || MaxAltitudeDifference(tile) >= 2;
        }
        // Pool each tile with its neighbours twice over, keeping it only where most of them agree.
        for (var pass = 0; pass < 2; pass++)
        {
            var next = new bool[map.TileCount];
            for (var i = 0; i < map.TileCount; i++)
            {
                var tile = map.CoordOf(i);
                if (map[tile] != Terrain.Meadow || NearAStart(tile, clearRadius)) continue;
                // The count includes the tile itself, so n runs from 0 to 7 and needing 4 is a
                // strict majority. A lone woodland tile dies, and a meadow tile with four woodland
                // neighbours joins.
                var n = wood[i] ? 1 : 0;
                foreach (var d in HexDirections.All)
                    if (map.Contains(tile.Neighbor(d)) && wood[map.IndexOf(tile.Neighbor(d))]) n++;
                next[i] = n >= 4;
            }
            // Each pass reads only the previous pass's array, so the result does not depend on the
            // order tiles are visited.
            wood = next;
        }
        for (var i = 0; i < map.TileCount; i++)
            if (wood[i]) map[map.CoordOf(i)] = Terrain.Grass;

        // Scattered patches on treeless meadow away from the starts, more likely near water.
        var fields = map.TileCount / MeadowTiles;
        var fieldsMade = 0;
        // The try cap of 20 per field keeps this bounded on maps with little open meadow; fewer
        // fields may be made. On maps under MeadowTiles tiles, fields is 0 and the loop never
        // runs.
        for (var tries = 0; fieldsMade < fields && tries < 20 * Math.Max(1, fields); tries++)
        {
            var tile = map.At(random.Next(map.Width), random.Next(map.Height));
            if (map[tile] != Terrain.Grass || NearAStart(tile, clearRadius + 4) || TreesWithin(tile, 4) > 0
            || random.Next(100) >= (NearWater(tile, 12) ? 80 : 40)) continue;
            fieldsMade++;
            PaintPatch(tile, random.Next(4, 10), false);
        }

        // And one by each start, where the fewest trees are.
        foreach (var start in starts)
        {
            // Of the six spots StartMeadowDistance out, the one with the fewest trees within six
            // tiles wins, and ties are broken at random. The Cast lets FirstOrDefault return null
            // when all six are off the map.
            var edge = HexDirections.All.ToArray()
                .Select(d => start + new HexCoord(HexDirections.Offset(d).X * StartMeadowDistance, HexDirections.Offset(d).Y * StartMeadowDistance))
                .Where(map.Contains)
                .OrderBy(c => TreesWithin(c, 6))
                .ThenBy(_ => random.Next(1000))
                .Cast<HexCoord?>()
                .FirstOrDefault();
            // This patch is painted with start set, so it may reach inside the clear radius that
            // the scattered patches avoid.
            if (edge is { } e) PaintPatch(e, 6, true);
        }

        int TreesWithin(HexCoord tile, int radius)
        {
            var count = 0;
            // Scans the bounding square and keeps only tiles within hex distance, so the square's
            // corners are never counted.
            for (var dy = -radius; dy <= radius; dy++)
            for (var dx = -radius; dx <= radius; dx++)
            {
                var spot = tile + new HexCoord(dx, dy);
                if (map.Contains(spot) && HexCoord.Distance(tile, spot) <= radius && world.HasTree(spot)) count++;
            }
            return count;
        }

        int MaxAltitudeDifference(HexCoord tile)
        {
            var most = 0;
            foreach (var d in HexDirections.All)
                if (map.Contains(tile.Neighbor(d)))
                    most = Math.Max(most, Math.Abs(map.Altitude(tile.Neighbor(d)) - map.Altitude(tile)));
            return most;
        }

        bool NearWater(HexCoord tile, int radius)
        {
            // Samples only every second tile in each axis, so a single tile of water can be
            // missed. This is a rough test for placing patches.
            for (var dy = -radius; dy <= radius; dy += 2)
            for (var dx = -radius; dx <= radius; dx += 2)
            {
                var spot = tile + new HexCoord(dx, dy);
                if (map.Contains(spot) && map[spot] is Terrain.Water or Terrain.Shallows) return true;
            }
            return false;
        }

        void PaintPatch(HexCoord center, int radius, bool start)
        {
            for (var dy = -radius; dy <= radius; dy++)
            for (var dx = -radius; dx <= radius; dx++)
            {
                var tile = center + new HexCoord(dx, dy);
                var d = HexCoord.Distance(center, tile);
                // The last two rings, at radius - 1 and radius, each take a tile only half the
                // time, which gives the patch a ragged rim.
                if (map.Contains(tile) && d <= radius && map[tile] == Terrain.Grass
                && (start || !NearAStart(tile, clearRadius))
                && (d < radius - 1 || random.Next(2) == 0))
                    map[tile] = Terrain.Meadow;
            }
        }
    }

    /// <summary>Builds the whole scenario from its spec: terrain, ranges, lakes, sea, altitude and rivers,
    /// then the world with its trees, stone, ore, starting quarries and (outside the sandbox) the players'
    /// starts.</summary>
    public static Scenario Generate(ScenarioSpec spec)
    {
        // Checked before anything is drawn. Each per-player array must be empty or hold exactly
        // one entry per player, or the FactionOf, EdgeOf and TeamOf lookups below would go out of
        // range.
        var (width, height, players, seed, forestDensity, sandbox, rules, factions, edges, teams, mapKind) = spec;
        if (!factions.IsDefaultOrEmpty && factions.Length != players)
            throw new ArgumentException("A faction for every player, or none.", nameof(spec));
        if (!edges.IsDefaultOrEmpty && edges.Length != players)
            throw new ArgumentException("An edge for every player, or none.", nameof(spec));
        // Team numbers run from -1, meaning on their own, up to 63.
        if (!teams.IsDefaultOrEmpty && (teams.Length != players || teams.Any(t => t is < -1 or >= 64)))
            throw new ArgumentException("A team (or -1) for every player, or none.", nameof(spec));
        // Each phase draws from a generator with its own stream number: 7 here, 17 for ranges, 23
        // for woods and stone fields, 41 for grass. Adding draws in one phase therefore leaves the
        // others unchanged. Within a phase, though, reordering steps changes the map a given seed
        // makes.
        var random = new Pcg32(seed, 7);
        var map = new HexMap(width, height);
        // The starts are fixed before any painting, because PaintPatch and the tree scatter both
        // keep clear of them.
        var starts = StartTiles(map, players);

        // The seed of the smooth noise that gives each patch the lie of the land.
        var lieSeed = (uint)(seed * 2654435761 >> 16) ^ 0x9E3779B9;
        // Patch counts scale with area. For example, a 480 by 480 map has 230400 tiles, which
        // gives 9 moor patches of the broad kind and 48 of the small mixed ones.
        var area = width * height;

        // Broad moorland first, then a scatter of smaller lakes, moor, fields and bogs.
        for (var i = 0; i < area / 24000; i++)
            PaintPatch(RandomTile(), random.Next(16, 40), Terrain.RoughGrass);
        for (var i = 0; i < area / 4800; i++)
        {
            var center = RandomTile();
            var radius = random.Next(4, 16);
            switch (random.Next(4))
            {
                case 0:
                    PaintPatch(center, radius, Terrain.Water, random.Next(2) == 0 ? Terrain.Grass : Terrain.Mud);
                    break;
                case 1:
                    PaintPatch(center, radius + 4, Terrain.RoughGrass);
                    break;
                case 2:
                    PaintPatch(center, radius, Terrain.Grass);
                    break;
                default:
                    PaintPatch(center, radius, Terrain.Swamp, Terrain.Mud);
                    break;
            }
        }

        // Free-standing ranges, from a random of their own.
        var mountainRandom = new Pcg32(seed, 17);
        // At least one free-standing range on any map, even one under 28000 tiles.
        for (var i = 0; i < Math.Max(1, area / 28000); i++)
            Strip(map.At(mountainRandom.Next(width), mountainRandom.Next(height)), mountainRandom.Next(HexDirections.Count), mountainRandom.Next(10, 28));

        var strips = new List<HexCoord>();
        var ranges = new List<(HexCoord Start, HexDirection Way)>();
        var startGround = new List<SeaGenerator.StartGround>();

        // How far in from the map's edges a start's mountain must stand.
        var rangeMargin = mapKind == default ? 6 : SeaGenerator.RangeMargin;
        // Each start appends to startGround exactly once, whether or not it gets a mountain, so
        // SeaGenerator sees every start. ranges and strips only hold starts that did get one.
        foreach (var start in starts)
        {
            // The start's mountain: of the six directions, the one that stays inside the margin and is
            // furthest from every other start.
            var center = HexDirections.All.ToArray()
                .Select(d => start + new HexCoord(HexDirections.Offset(d).X * StartMountainDistance, HexDirections.Offset(d).Y * StartMountainDistance))
                .Where(c => map.ColumnOf(c) >= rangeMargin && c.Y >= rangeMargin && map.ColumnOf(c) < width - rangeMargin && c.Y < height - rangeMargin)
                .OrderByDescending(c => starts.Where(s => s != start).Select(s => HexCoord.Distance(s, c)).DefaultIfEmpty(int.MaxValue).Min())
                .ThenBy(_ => mountainRandom.Next(1000))
                .FirstOrDefault(start);
            // FirstOrDefault falls back to the start itself when all six spots break the margin,
            // and this check relies on that.
            if (center == start)
            {
                // No room for a mountain: the start stands without one, or a lake.
                startGround.Add(new(start, null, null));
                continue;
            }
            // Passed the same ThenBy draws as it was sorted with, this search recovers the index
            // of the chosen direction. It assumes the sort drew its own random numbers for each
            // candidate, so ties are settled by those draws.
            PaintPatch(center, StartMountainRadius, Terrain.Mountain, Terrain.Scree, 4);
            // Two more strips running off the mountain to either side.
            var way = Array.FindIndex(HexDirections.All.ToArray(), d =>
                center == start + new HexCoord(HexDirections.Offset(d).X * StartMountainDistance, HexDirections.Offset(d).Y * StartMountainDistance));
            // Going two and four steps round from the way to the start keeps both side strips off
            // the line between the start and its mountain.
            Strip(center, (way + 2) % HexDirections.Count, mountainRandom.Next(5, 10));
            Strip(center, (way + 4) % HexDirections.Count, mountainRandom.Next(5, 10));
            strips.Add(center);
            ranges.Add((start, HexDirections.All[way]));
            // The start's lake lies opposite its mountain.
            var lake = HexDirections.Offset(HexDirections.All[(way + 3) % HexDirections.Count]);
            var lakeSpot = start + new HexCoord(lake.X * StartLakeDistance, lake.Y * StartLakeDistance);
            PaintPatch(lakeSpot, StartLakeRadius, Terrain.Water, Terrain.Grass);
            startGround.Add(new(start, center, lakeSpot));
        }
        // The sea goes in after the patches and ranges and before altitude, so altitude and rivers
        // are laid over the final shoreline.
        SeaGenerator.Apply(map, mapKind, startGround, seed);

        AltitudeGenerator.Generate(map, starts, 24, seed);
        // Fords are laid after the rivers, so any river crossing the straight way to a start's
        // mountain also becomes passable.
        var rivers = RiverGenerator.Generate(map, starts, StartYardRadius, seed, 24);
        // Water on the way from a start to its mountain becomes a ford.
        foreach (var (start, way) in ranges)
            foreach (var tile in WayToRange(start, way))
                if (map[tile] == Terrain.Water) map[tile] = Terrain.Shallows;
        FishGenerator.Generate(map, rivers, seed);

        // The world is built only once the terrain is final, and every tree, rock and deposit
        // below goes into this world.
        var world = new World(map, seed, players, sandbox);
        world.SetMatch(rules);
        for (var p = 0; p < players; p++)
        {
            world.SetFaction(p, spec.FactionOf(p));
            world.SetEdge(p, spec.EdgeOf(p));
        }
        world.SetTeams([.. Enumerable.Range(0, players).Select(spec.TeamOf)]);

        // Scattered trees, by how well each kind of ground grows them.
        for (var i = 0; i < map.TileCount; i++)
        {
            var tile = map.CoordOf(i);
            var forest = TerrainRules.Info(map[tile]).TreeGrowthPercent;
            // The chance per tile is forestDensity times the ground's growth percent, in percent.
            // For example, a density of 0.01 and 50% growth gives 5000 in a million, which is
            // 0.5%.
            if (forest > 0 && !NearAStart(tile, 24) && random.Next(1_000_000) < forestDensity * forest * 10_000)
                world.TryPlantTree(tile, true);
        }
        // Woods of a few clusters each, away from the starts and off the water's edge.
        var woodGen = new Pcg32(seed, 23);
        // One wood per WoodTiles tiles, with up to four tries per wood. Tries that land on barren
        // ground or near a start are spent without making a wood.
        for (int made = 0, tries = 0; made < map.TileCount / WoodTiles && tries < 4 * Math.Max(1, map.TileCount / WoodTiles); tries++)
        {
            var tile = map.At(woodGen.Next(width), woodGen.Next(height));
            if (TerrainRules.Info(map[tile]).TreeGrowthPercent == 0 || NearAStart(tile, 36)) continue;
            made++;
            var clusters = woodGen.Next(1, 4);
            for (var c = 0; c < clusters; c++)
            {
                var radius = woodGen.Next(4, 12);
                var center = tile + new HexCoord(woodGen.Next(-6, 7), woodGen.Next(-6, 7));
                foreach (var spot in TilesWithin(center, radius))
                {
                    // dist scales the distance to 0 through just under 100 for that radius, so the
                    // chance of a tree falls from 85% at the centre to just over 60% at the edge.
                    var dist = 100 * HexCoord.Distance(center, spot) / (radius + 1);
                    if (TerrainRules.Info(map[spot]).TreeGrowthPercent > 0 && !NearAStart(spot, 24) && !BordersWater(spot)
                    && woodGen.Next(100) < 85 - dist / 4) world.TryPlantTree(spot, true);
                }
            }
        }
        // Stone fields: a spaced-out scatter of rocks on open ground, thinning out from the middle.
        for (int made = 0, tries = 0; made < map.TileCount / StoneFieldTiles && tries < 4 * Math.Max(1, map.TileCount / StoneFieldTiles); tries++)
        {
            var tile = map.At(woodGen.Next(width), woodGen.Next(height));
            // Stone fields also keep 32 tiles clear of every start.
            if (map[tile] is not (Terrain.Meadow or Terrain.Grass or Terrain.RoughGrass) || NearAStart(tile, 32)) continue;
            made++;
            var fieldRadius = woodGen.Next(12, 23);
            var spots = TilesWithin(tile, fieldRadius).Where(t => map[t] is Terrain.Meadow or Terrain.Grass or Terrain.RoughGrass
            && !BordersWater(t)).ToList();
            // Aims for 4 to 6 percent of the open spots. If that comes to 0, the loop below never
            // runs.
            var kept = spots.Count * woodGen.Next(4, 7) / 100;
            var placed = new List<HexCoord>();
            // Each spot is tried at most once, because it is removed before any test. tried < 8 *
            // kept bounds the loop when spacing keeps rejecting spots.
            for (int k = 0, tried = 0; k < kept && spots.Count > 0 && tried < 8 * kept; tried++)
            {
                var i = woodGen.Next(spots.Count);
                var spot = spots[i];
                spots.RemoveAt(i);
                // A spot at the centre always passes. Near the field's edge about 40% pass.
                if (woodGen.Next(100) >= 100 - 60 * HexCoord.Distance(tile, spot) / (fieldRadius + 1)) continue; // further out is less likely
                if (placed.Any(f => HexCoord.Distance(f, spot) < 3)) continue; // spaced out, not one run of it on end
                if (!world.TryPlaceRock(spot, woodGen.Next(16, 29), RockSize.Large)) continue;
                placed.Add(spot);
                k++;
            }
        }
        // Each start's own forest: a handful of groves around a point off the start, and a few trees
        // between them, all clear of the start, its quarry and its pile yard.
        foreach (var start in starts)
        {
            // Everything from here to GrassKinds uses the main generator again, after the woods
            // and stone fields, so its sequence depends on how many draws came before.
            var around = start + StartForest + RandomAround(3);
            var groves = random.Next(5, 8);
            for (var i = 0; i < groves; i++)
            {
                var most = random.Next(3, 7);
                var spot = around + RandomAround(8);
                foreach (var tile in TilesWithin(spot, most))
                    if (!KeepsOffStart(start, tile) && random.Next(100) < 65 - 60 * HexCoord.Distance(spot, tile) / (most + 1))
                        world.TryPlantTree(tile, true);
            }
            // A thin sprinkle at 4% a tile over 17 tiles around the forest's centre fills the gaps
            // between the groves.
            foreach (var tile in TilesWithin(around, 17))
                if (!KeepsOffStart(start, tile) && random.Next(100) < 4) world.TryPlantTree(tile, true);
        }

        // This must come after every tree is planted, because it turns crowded meadow into
        // woodland and keeps lush meadow off tree-covered ground.
        GrassKinds(map, world, starts, 24, seed);

        // Scree and any other ground with stone deposits: 12% of those tiles get a rock, a large
        // one a third of the time and a small one otherwise.
        for (var i = 0; i < map.TileCount; i++)
        {
            var tile = map.CoordOf(i);
            if (TerrainRules.Info(map[tile]).StoneDeposits && random.Next(100) < ScreeRockPercent)
            {
                if (random.Next(3) == 0) world.TryPlaceRock(tile, random.Next(16, 29), RockSize.Large);
                else world.TryPlaceRock(tile, random.Next(3, 9), RockSize.Small);
            }
        }

        // Ore deposits around random mountain tiles, richest at the middle.
        for (var tries = 0; tries < Math.Max(1, map.TileCount / 2000); tries++)
        {
            var tile = map.At(random.Next(width), random.Next(height));
            if (map[tile] != Terrain.Mountain) continue;
            var roll = random.Next(100);
            // The rolls give 35% coal, 30% iron, 20% copper and 15% gold.
            var resource = roll < 35 ? Resource.Coal : roll < 65 ? Resource.Iron : roll < 85 ? Resource.Stone : Resource.Gold;
            var radius = random.Next(2, 8);
            for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                var spot = tile + new HexCoord(dx, dy);
                var d = HexCoord.Distance(tile, spot);
                if (d > radius || !map.Contains(spot)) continue;
                // Only empty tiles are filled, so where deposits overlap, the first one placed
                // keeps its tiles.
                if (world.DepositAt(spot).Resource == Resource.None)
                    world.TryPlaceDeposit(spot, resource, 15 - (2 * d) - random.Next(4));
            }
        }

        // Each start gets coal, iron and copper at mountain sites where a mine of any faction fits,
        // the nearest first and set apart from one another.
        foreach (var start in strips.Count > 0 ? starts : Array.Empty<HexCoord>())
        {
            // A site must be more than 25 tiles from the start, and its mine footprint must lie
            // all on mountain for every faction. The nearest 240 are kept, with ties ordered by
            // row and then column so the pick does not depend on enumeration order.
            var sites = Enumerable.Range(0, map.TileCount).Select(map.CoordOf)
                .Where(t => HexCoord.Distance(start, t) > 25 && Enum.GetValues<Faction>().All(people =>
                    BuildingRules.Footprint(BuildingType.CoalMine, people, t, 0).All(f => map.Contains(f) && map[f] == Terrain.Mountain)))
                .OrderBy(t => HexCoord.Distance(start, t)).ThenBy(t => t.Y).ThenBy(t => t.X)
                .Take(240).ToList();
            if (sites.Count == 0) continue;
            var coal = sites[0];
            // Iron prefers a site within 34 tiles of the start and at least 12 from coal, then any
            // site at least 12 from coal, and last of all the coal site itself.
            var iron = sites.Where(t => HexCoord.Distance(start, t) <= 34)
                .FirstOrDefault(t => HexCoord.Distance(t, coal) >= 12, sites.FirstOrDefault(t => HexCoord.Distance(t, coal) >= 12, coal));
            // Copper needs 12 tiles from both coal and iron, or it shares iron's site.
            var copper = sites.FirstOrDefault(t => HexCoord.Distance(t, coal) >= 12 && HexCoord.Distance(t, iron) >= 12, iron);
            foreach (var (s, r) in new[] { (copper, Resource.Stone), (coal, Resource.Coal), (iron, Resource.Iron) })
                for (var dy = -4; dy <= 4; dy++)
                for (var dx = -4; dx <= 4; dx++)
                {
                    var spot = s + new HexCoord(dx, dy);
                    // Deposits are laid in rings up to four tiles out, on mountain only. For
                    // example, the amounts at distances 0 to 4 are 15, 14, 12, 11 and 9.
                    if (HexCoord.Distance(s, spot) <= 4 && map.Contains(spot) && map[spot] == Terrain.Mountain)
                        world.TryPlaceDeposit(spot, r, 15 - (3 * HexCoord.Distance(s, spot) / 2));
                }
        }

        // Each start's quarry: a rock in the middle and one three tiles out in every direction.
        foreach (var start in starts)
        {
            // Quarries are placed last, after the ore, so TryPlaceRock meets whatever trees and
            // rocks are already there.
            var quarry = start + StartQuarry;
            world.TryPlaceRock(quarry, random.Next(QuarryStone, 29), RockSize.Large);
            foreach (var d in HexDirections.All)
            {
                var step = HexDirections.Offset(d);
                world.TryPlaceRock(quarry + new HexCoord(3 * step.X, 3 * step.Y), random.Next(QuarryStone, 29), RockSize.Large);
            }
        }

        // A sandbox skips both the herds and the players' start-ups.
        if (!sandbox)
        {
            HerdGenerator.Generate(world, starts, seed);
            for (var p = 0; p < players; p++)
                world.SetUpStart(p, starts[p]);
        }

        return new Scenario(world, starts, spec) { Rivers = rivers, Ranges = ranges };

        bool NearAStart(HexCoord tile, int radius) => starts.Any(s => HexCoord.Distance(s, tile) <= radius);

        HexCoord RandomTile() => map.At(random.Next(width), random.Next(height));

        double Noise(int x, int y, uint salt)
        {
            // Hashes a lattice point to a value from 0 to 1. The same coordinates, seed and salt
            // always give the same value.
            var v = (uint)(x * 374761393 ^ y * 668265263) ^ lieSeed ^ (salt * 2246822519u);
            v = (v ^ (v >> 13)) * 1274126177u;
            return ((v >> 8) & 0xFFFF) / 65535.0;
        }

        double Smooth(double x, double y, double span, uint salt)
        {
            x /= span;
            y /= span;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            var fx = x - x0;
            var fy = y - y0;
            // A smoothstep curve on each fraction keeps the slope zero at lattice points, so the
            // blend has no visible seams.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            var a = Noise(x0, y0, salt) + ((Noise(x0 + 1, y0, salt) - Noise(x0, y0, salt)) * fx);
            var b = Noise(x0, y0 + 1, salt) + ((Noise(x0 + 1, y0 + 1, salt) - Noise(x0, y0 + 1, salt)) * fx);
            return a + ((b - a) * fy);
        }

        // Paints a patch of terrain, drawn out along the lie of the land and with a ragged edge, plus
        // an optional rim over the soft ground around it. Nothing near a start is touched.
        void PaintPatch(HexCoord center, int radius, Terrain terrain, Terrain? rim = null, int rimWidth = 2)
        {
            // Hex to flat coordinates: shift by half a row and scale rows by sqrt(3)/2, so that
            // distances and directions are true.
            var cx = center.X - (center.Y * 0.5);
            var cy = center.Y * 0.8660254;
            // A central-difference gradient of the lie noise. The long axis runs across it, along
            // the contour.
            var gx = Smooth(cx + 4, cy, 46, 1) - Smooth(cx - 4, cy, 46, 1);
            var gy = Smooth(cx, cy + 4, 46, 1) - Smooth(cx, cy - 4, 46, 1);
            var slope = Math.Sqrt((gx * gx) + (gy * gy));
            // On flat noise, where there is no gradient, the patch is stretched along x.
            var alongX = slope > 1e-9 ? -gy / slope : 1;
            var alongY = slope > 1e-9 ? gx / slope : 0;
            // Stretch is capped at 1.8, or 2.2 for water, and not applied under radius 4. Since
            // longAxis times shortAxis is 1, stretching keeps the patch's area. For example, a
            // stretch of 1.8 gives axes of about 1.34 and 0.75.
            var stretch = radius < 4 ? 1 : Math.Min(terrain == Terrain.Water ? 2.2 : 1.8, 1.15 + (slope * 9));
            var longAxis = Math.Sqrt(stretch);
            var shortAxis = 1 / longAxis;
            var outer = radius + (rim is null ? 0 : rimWidth);
            // The 1.5 factor and the 3 extra tiles leave room for the stretched axis plus the
            // wobble added below.
            var reach = (int)(outer * longAxis * 1.5) + 3;
            for (var dy = -reach; dy <= reach; dy++)
            for (var dx = -reach; dx <= reach; dx++)
            {
                var tile = center + new HexCoord(dx, dy);
                // Patches never touch anything within 24 tiles of a start, whatever their terrain.
                if (!map.Contains(tile) || NearAStart(tile, 24)) continue;
                var tx = tile.X - (tile.Y * 0.5);
                var ty = tile.Y * 0.8660254;
                var ox = tx - cx;
                var oy = ty - cy;
                var along = ((ox * alongX) + (oy * alongY)) / longAxis;
                var across = ((-ox * alongY) + (oy * alongX)) / shortAxis;
                var dist = Math.Sqrt((along * along) + (across * across));
                if (radius >= 4)
                {
                    var wobble = Smooth(tx, ty, Math.Max(6, radius * 0.9), 2) - 0.5;
                    var ragged = Smooth(tx, ty, 3.2, 3) - 0.5;
                    // Wobble moves the edge by up to about 0.31 of the radius, and ragged adds up
                    // to one tile either way.
                    dist += (radius * 0.62 * wobble) + (2 * ragged);
                }
                if (dist > outer) continue;
                if (dist <= radius) map[tile] = terrain;
                else if (map[tile] is Terrain.Meadow or Terrain.RoughGrass) map[tile] = rim!.Value;
            }
        }

        // A chain of mountain patches wandering off from a point, each big one with scree at its top.
        void Strip(HexCoord from, int heading, int steps)
        {
            var at = from;
            for (var i = 0; i < steps; i++)
            {
                // One patch in 10 is full size and gets scree on top. The others
                // range from 4 to one under full size.
                var side = mountainRandom.Next(10) == 0 ? StartMountainRadius : mountainRandom.Next(4, StartMountainRadius);
                PaintPatch(at, side, Terrain.Mountain, Terrain.Scree, 4);
                if (side >= StartMountainRadius) PaintPatch(at, 2, Terrain.Scree);
                // Turns one step either way with chance 1/6 each, and otherwise keeps the heading.
                heading = (heading + mountainRandom.Next(6) switch { 0 => 1, 1 => 5, _ => 0 }) % HexDirections.Count;
                var headingStep = HexDirections.Offset(HexDirections.All[heading]);
                var reach = mountainRandom.Next(4, 8);
                at += new HexCoord(headingStep.X * reach, headingStep.Y * reach);
            }
        }

        bool BordersWater(HexCoord tile)
        {
            foreach (var d in HexDirections.All)
                if (map.Contains(tile.Neighbor(d)) && map[tile.Neighbor(d)] is Terrain.Water or Terrain.Shallows)
                    return true;
            return false;
        }

        IEnumerable<HexCoord> TilesWithin(HexCoord center, int radius)
        {
            for (var dy = -radius; dy <= radius; dy++)
            for (var dx = -radius; dx <= radius; dx++)
            {
                var tile = center + new HexCoord(dx, dy);
                if (map.Contains(tile) && HexCoord.Distance(center, tile) <= radius)
                    yield return tile;
            }
        }

        HexCoord RandomAround(int most)
        {
            while (true)
            {
                // Draws from the square and rejects offsets outside the hex distance, so offsets
                // are spread evenly over the hex.
                var offset = new HexCoord(random.Next(-most, most + 1), random.Next(-most, most + 1));
                if (HexCoord.Distance(default, offset) <= most) return offset;
            }
        }
    }

    /// <summary>Whether a tile is too close to a start, its quarry or its pile yard for the starting forest.</summary>
    private static bool KeepsOffStart(HexCoord start, HexCoord tile) =>
        HexCoord.Distance(start, tile) < StartForestClear
        || HexCoord.Distance(start + StartQuarry, tile) <= 6
        || HexCoord.Distance(start + Rules.StartingPileYard, tile) <= 6;

    /// <summary>The tiles on the straight line from a start out to its mountain.</summary>
    public static IEnumerable<HexCoord> WayToRange(HexCoord start, HexDirection way) => Enumerable.Range(1, StartMountainDistance)
        .Select(k => start + new HexCoord(HexDirections.Offset(way).X * k, HexDirections.Offset(way).Y * k));

    /// <summary>Where their squares' centres land: a grid of squares, as even as they fit the map's shape.</summary>
    public static HexCoord[] StartTiles(HexMap map, int players)
    {
        // Spreads the players over a grid shaped like the map. For example, 4 players on a 200 by
        // 200 map give 2 by 2, and player 3 lands at (150, 150).
        var w = map.Width;
        var h = map.Height;
        var rows = (int)Math.Ceiling(Math.Sqrt((double)players * w / h));
        var cols = (players + rows - 1) / rows;
        var result = new HexCoord[players];
        for (var p = 0; p < players; p++)
        {
            // Index p fills along x first, wrapping every rows players.
            var col = p % rows;
            var row = p / rows;
            result[p] = map.At((((2 * col) + 1) * w) / (2 * rows), (((2 * row) + 1) * h) / (2 * cols));
        }
        return result;
    }
}
