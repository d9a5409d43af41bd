using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

// Colors, as the UI wants them: RGB triples, and each client wraps the triple in its own type.
// Here because several clients paint the same world.
public static class Palette
{
    // Eight player colors, repeating for players beyond the eighth.
    private static readonly (float R, float G, float B)[] Players =
    [
        (0.9f, 0.25f, 0.2f),   // red
        (0.2f, 0.45f, 0.95f),  // blue
        (0.95f, 0.8f, 0.15f),  // yellow
        (0.65f, 0.3f, 0.85f),  // purple
        (0.15f, 0.8f, 0.8f),   // cyan
        (0.95f, 0.55f, 0.15f), // orange
        (0.95f, 0.45f, 0.7f),  // pink
        (0.85f, 0.85f, 0.85f), // white
    ];

    /// <summary>
    /// A negative player index would give a negative remainder and throw, so indices start at zero.
    /// </summary>
    public static (float R, float G, float B) Player(int player) => Players[player % Players.Length];

    // What the map itself is made of, one color per terrain.
    public static (float R, float G, float B) Terrain(Terrain terrain)
        => TerrainRules.Info(terrain).Color;

    // How brightly ground beyond your sight is drawn.
    public const float FogLight = 0.45f;
}
