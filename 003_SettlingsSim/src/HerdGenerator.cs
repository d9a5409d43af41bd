using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>
/// Spreads the wild live beasts over the map: each kind of wild beast gets a number of herds that scales with
/// the map (one per `spawn.TilesPerHerd` suitable tiles), each of `wild.MinHerd` to `wild.MaxHerd`
/// beasts. Keeps the starting areas clear, so a player founds somewhere the herds aren't.
/// </summary>
public static class HerdGenerator
{
    public static void Generate(World world, IReadOnlyList<HexCoord> starts, ulong seed)
    {
        HexMap map = world.Map;
        // A separate stream keeps herd placement from shifting when other scatter code draws more
        // numbers.
        var rng = new Pcg32(seed, stream: 37); // independent of the resource scatter

        var settled = new List<(HexCoord Home, int Range)>(); // herds placed so far

        foreach (Beast kind in BeastRules.All)
        {
            BeastWild? wild = BeastRules.Of(kind).Wild;
            BeastSpawn? spawn = wild?.Spawn;
            // Kinds that are not wild or have no spawn rules never get herds.
            if (spawn is null || wild is null) continue;

            // Count the tiles this kind can live on, once per kind.
            int landTiles = 0;
            for (int i = 0; i < map.TileCount; i++)
                if (spawn.Terrains.Contains(map[map.CoordOf(i)])) landTiles++;
            // Integer division, so a kind with fewer suitable tiles than TilesPerHerd gets no
            // herds at all.
            int herds = landTiles / spawn.TilesPerHerd;

            // A herd whose home lands on the wrong terrain, near a start or inside another herd's
            // reach is passed over and tried again, up to a fixed number of attempts.
            int budget = herds * 30;
            for (int attempts = 0, placed = 0; attempts < budget && placed < herds; attempts++)
            {
                HexCoord home = map.At(rng.Next(map.Width), rng.Next(map.Height));
                // The amount is drawn before the checks, so every attempt uses the same number of
                // random values whether it succeeds or not.
                int amount = rng.Next(wild.MinHerd, wild.MaxHerd + 1);

                if (!spawn.Terrains.Contains(map[home])) continue;
                if (starts.Any(s => HexCoord.Distance(s, home) < spawn.StartDistance)) continue;
                // The gap is the sum of both herds' ranges plus 4 tiles, so the two herds' reaches
                // stay apart.
                if (settled.Any(h => HexCoord.Distance(h.Home, home) < h.Range + wild.Range + 4)) continue;
                // A negative result from AddHerd counts as a failed attempt, and the herd is not
                // recorded.
                if (world.AddHerd(home, amount, kind) < 0) continue;

                settled.Add((home, wild.Range));
                placed++;
            }
        }
    }
}
