namespace Settlings.Client.Core;

using Settlings.Shared.Game;
using Settlings.Shared.Grid;

/// <summary>
/// Counts the game a hunting house can reach, off what its player can see.
/// </summary>
public static class Hunting
{
    /// <summary>The animals of one beast within a radius of a tile that are in sight.</summary>
    public static int GameInReach(ClientWorld world, HexCoord center, int radius, Beast beast)
    {
        var count = 0;
        foreach (var settler in world.Settlers.Values)
        {
            // Settlers of another beast, and those with no beast, are skipped.
            if (BeastRules.BeastOf(settler.Kind) != beast)
            {
                continue;
            }

            var tile = settler.TileAt(world.Map, world.Tick);
            // Only animals the player sees count, so the number may be lower than what is really
            // there.
            if (world.IsSeen(tile) && HexCoord.Distance(center, tile) <= radius)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>A line saying how much game a hunter placed at a tile would have in reach.</summary>
    public static string Describe(ClientWorld world, HexCoord center)
    {
        // Value assumes the hunter's production rules name a beast; if they don't, this throws.
        var beast = ProductionRules.For(BuildingType.HunterHut).Beast.Value;
        var count = GameInReach(world, center, WorkAreas.Radius(BuildingType.HunterHut), beast);
        return count == 0
            ? "No game in sight within reach"
            : $"Game in reach: {count} {BeastRules.Of(beast).Name.ToLowerInvariant()} in sight";
    }
}
