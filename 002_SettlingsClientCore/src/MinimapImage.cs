namespace Settlings.Client.Core;

using Settlings.Shared.Game;
using Settlings.Shared.Grid;

/// <summary>
/// The whole map as plain flat colours: terrain, black where unexplored and
/// darkened where out of sight, the border tiles of each player's land, and
/// the buildings as dots.
/// </summary>
public static class MinimapImage
{
    /// <summary>Grey for a building shown as remembered rather than seen.</summary>
    public static readonly (float R, float G, float B) Grey = (0.62f, 0.62f, 0.62f);

    /// <summary>Radius of a building's dot, in tiles.</summary>
    private const int DotRadius = 2;

    /// <summary>
    /// Paints the client's knowledge of the world into <paramref name="rgba"/>,
    /// four bytes per tile in map order, overwriting it.
    /// </summary>
    public static void Paint(ClientWorld world, byte[] rgba)
    {
        var map = world.Map;
        // The buffer is checked first, because Set writes four bytes per tile index and the wrong
        // size would write out of range or leave bytes unpainted.
        if (rgba.Length != map.TileCount * 4)
        {
            throw new ArgumentException($"Needs {map.TileCount * 4} bytes for a {map.Width}×{map.Height} map.", nameof(rgba));
        }

        var sight = world.Sight;
        var spectator = world.IsSpectator;
        for (var i = 0; i < map.TileCount; i++)
        {
            // Spectators see the whole map lit; for anyone else, unexplored tiles are black and
            // explored but unseen tiles are dimmed to 45%.
            if (!spectator && !sight.ExploredAt(i))
            {
                Set(rgba, i, (0, 0, 0));
                continue;
            }

            var colour = Palette.Terrain(map.DrawnAt(i));
            if (!spectator && !sight.SeenAt(i))
            {
                colour = (colour.R * Palette.FogLight, colour.G * Palette.FogLight, colour.B * Palette.FogLight);
            }

            Set(rgba, i, colour);
        }

        // A tile of owned land with a neighbour under another owner is on the border.
        var border = new bool[map.TileCount];
        for (var i = 0; i < map.TileCount; i++)
        {
            var tile = map.CoordOf(i);
            // A negative owner means unowned land, which has no border.
            var owner = world.OwnerOf(tile);
            if (owner < 0)
            {
                continue;
            }

            foreach (var direction in HexDirections.All)
            {
                // A neighbour off the map, or one that is unowned, counts as a different owner, so
                // owned land at the map's edge is border.
                if (world.OwnerOf(tile + HexDirections.Offset(direction)) != owner)
                {
                    border[i] = true;
                    break;
                }
            }
        }

        // The border is drawn two tiles thick: its own tiles and those of the
        // same owner next to them.
        for (var i = 0; i < map.TileCount; i++)
        {
            var tile = map.CoordOf(i);
            var owner = world.OwnerOf(tile);
            if (owner < 0)
            {
                continue;
            }

            var shaded = border[i];
            foreach (var direction in HexDirections.All)
            {
                var neighbour = tile + HexDirections.Offset(direction);
                // Only neighbours of the same owner thicken the border, so one player's band never
                // spreads onto another player's land.
                shaded |= map.Contains(neighbour) &&
                    border[map.IndexOf(neighbour)] &&
                    world.OwnerOf(neighbour) == owner;
            }

            if (shaded)
            {
                Set(rgba, i, Palette.Player(owner));
            }
        }

        foreach (var building in world.Buildings.Values)
        {
            // Flags and expansion buildings get no dot; each dot covers every tile within two hex
            // steps of the building.
            if (building.Type == BuildingType.Pile ||
                BuildingRules.IsExpansion(building.Type) ||
                !world.Shows(building))
            {
                continue;
            }

            // Buildings that are only remembered are drawn grey, so they don't pass for current
            // knowledge.
            var colour = world.LooksRemembered(building) ? Grey : Palette.Player(building.Player);
            for (var dy = -DotRadius; dy <= DotRadius; dy++)
            {
                for (var dx = -DotRadius; dx <= DotRadius; dx++)
                {
                    if (HexCoord.Distance(default, new HexCoord(dx, dy)) <= DotRadius)
                    {
                        Dot(map, rgba, building.Tile + new HexCoord(dx, dy), colour);
                    }
                }
            }
        }
    }

    /// <summary>One tile's dot, skipped past the edge of the map.</summary>
    private static void Dot(HexMap map, byte[] rgba, HexCoord tile, (float R, float G, float B) colour)
    {
        if (map.Contains(tile))
        {
            Set(rgba, map.IndexOf(tile), colour);
        }
    }

    private static void Set(byte[] rgba, int index, (float R, float G, float B) colour)
    {
        rgba[index * 4] = Byte(colour.R);
        rgba[index * 4 + 1] = Byte(colour.G);
        rgba[index * 4 + 2] = Byte(colour.B);
        rgba[index * 4 + 3] = 255;
    }

    /// <summary>
    /// Values outside 0 to 1 are clamped rather than wrapping around in the byte.
    /// </summary>
    private static byte Byte(float value) => (byte)Math.Clamp((int)MathF.Round(value * 255), 0, 255);
}
