using System.Numerics;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>
/// The rules that turn terrain into pictures: which variant a hex samples, which face it shows, how
/// worn it is, and what each texel of the terrain map encodes. Everything here is a pure function of the
/// server's terrain — nothing stores pictures or arrives over the wire.
/// </summary>
public static class GroundLook
{
    /// <summary>Texture variants per terrain type.</summary>
    public const int Variants = 4;
    /// <summary>Face rotations per variant.</summary>
    public const int Rotations = 6;

    /// <summary>
    /// Layers the art needs: every terrain type in the catalogue, each in all its variants. A layer's
    /// content is a pure function of its indices (see <see cref="Paint"/>).
    /// </summary>
    public static int LayerCount => TerrainRules.All.Count * Variants;

    /// <summary>Index of the layer for terrain and variant — the texture array's addressing scheme.</summary>
    public static int Layer(Terrain terrain, int variant) =>
        (int)terrain * Variants + variant;

    /// <summary>
    /// Variant and face for a tile and its drawn terrain. Deterministic rather than stored: both clients
    /// draw identically. The seed mixes the terrain in, so a worn surface picks its own face.
    /// </summary>
    public static (int Variant, int Face) Pick(HexCoord tile, Terrain terrain)
    {
        // Integer overflow in these products is intended hashing; the casts keep the bits
        // unchecked.
        uint h = Mix((uint)(tile.X * unchecked((int)2654435761u)) ^
                     Mix((uint)(tile.Y * unchecked((int)2246822519u)) ^
                         Mix((uint)terrain + 0x27D4EB2Fu)));
        // The low part picks the variant (0–3) and the quotient picks the face (0–5).
        return ((int)(h % Variants), (int)(h / Variants % Rotations));
    }

    /// <summary>
    /// How worn a tile looks — 0 untouched, 1 a trail, 2 worn-out land.
    /// </summary>
    public static int Wear(Terrain drawn) => drawn switch
    {
        Terrain.Path => 1,
        Terrain.Road => 2,
        _ => 0
    };

    /// <summary>The surface a worn tile shows instead of its own — a trail below wear 2, worn-out land from there.</summary>
    public static Terrain Surface(int wear) => wear < 2 ? Terrain.Path : Terrain.Road;

    /// <summary>
    /// Everything a tile's texel carries — the channels' meaning is defined here and nowhere else, so
    /// consumers can't drift on what they're reading.
    /// </summary>
    public static void Texel(HexMap map, int index, Span<byte> into, bool bare = false)
    {
        var tile = map.CoordOf(index);
        var terrain = map.TerrainAt(index);
        var (variant, face) = Pick(tile, terrain);

        // Bare terrain suppresses cosmetic wear — the UI terrain map wants geography, not scars.
        int wear = bare || !map.HasCosmetic(index) ? 0 : Wear(map.DrawnAt(index));
        // The worn surface gets its own variant and face from the surface terrain, not from the
        // base.
        var (surfaceVariant, surfaceFace) = wear > 0 ? Pick(tile, Surface(wear)) : (0, 0);

        into[0] = (byte)terrain;                                 // legend type — server bytes, unmixed
        // Packs into 0–23: for variant 2 and face 3 the byte is 2 + 4·3 = 14.
        into[1] = (byte)(variant + Variants * face);             // fine variant + coarse face
        // The byte cast means altitudes must stay within 0–255 to come through intact.
        into[2] = (byte)map.AltitudeAt(index);                   // the height step — server truth, exact
        // Wear takes bits 0–1, variant bits 2–3 and face bits 4–6; for wear 1, variant 3 and face
        // 5 the byte is 1 + 12 + 80 = 93.
        into[3] = (byte)(wear + 4 * surfaceVariant + 16 * surfaceFace);
    }

    /// <summary>
    /// The painted RGBA pixels of a terrain variant at a size: the bed's colour shaded by noise, with the
    /// noise value itself in alpha.
    /// </summary>
    public static byte[] Paint(Terrain terrain, int variant, int size)
    {
        var (red, green, blue) = TerrainRules.Info(terrain).Color;
        var (cells, roughness) = Style(terrain);

        // Seeded by identity, never by local coordinates: the same layer must paint the same forever.
        uint seed = (uint)terrain * 7919 + (uint)(variant * 104729) + 1;
        byte[] pixels = new byte[size * size * 4];
        for (int r = 0; r < size; r++)
        {
            for (int c = 0; c < size; c++)
            {
                float u = (float)c / size, v = (float)r / size;

                // Octaves at doubling frequency: broad drifts structure the grain, so a tile
                // doesn't read as one solid colour dropped on the board.
                float fractal = 0, weight = 0, amplitude = 1;
                for (int octave = 0; octave < 3; octave++)
                {
                    // The cell count doubles each octave, so each still wraps evenly across the
                    // tile.
                    fractal += amplitude * Noise(u, v, cells << octave, seed + (uint)(octave * 31));
                    weight += amplitude;
                    amplitude *= 0.5f;
                }
                fractal /= weight;

                // Micro-grain resampled once more, independently, so roughness is a detail the base
                // structure modulates rather than the whole of the texture.
                float grain = Noise(u, v, cells * 16, seed + 977);
                // The fractal average stays within 0–1, and so does the grain; the clamp only
                // guards rounding.
                float texture = Math.Clamp(0.7f * fractal + 0.3f * grain, 0, 1);

                // Shade runs from 1 − roughness to 1 + roughness; brightened channels are clipped
                // to 255 in Byte.
                float shade = 1 + roughness * (2 * texture - 1);
                int at = (r * size + c) * 4;
                pixels[at] = Byte(red * shade);
                pixels[at + 1] = Byte(green * shade);
                pixels[at + 2] = Byte(blue * shade);
                pixels[at + 3] = Byte(texture); // texel alpha is data: the noise value itself
            }
        }
        return pixels;
    }

    /// <summary>
    /// How each type paints: its noise cells (how many drifts cross a tile) and how far the noise may
    /// push the colour around. Bright beds get low roughness.
    /// </summary>
    private static (int Cells, float Roughness) Style(Terrain terrain) => terrain switch
    {
        Terrain.Water or Terrain.Shallows => (8, 0.18f),
        Terrain.Beach => (6, 0.16f),
        Terrain.Mountain => (10, 0.10f),
        Terrain.RoughGrass or Terrain.Scree => (5, 0.30f),
        Terrain.Swamp => (6, 0.20f),
        Terrain.Grass => (4, 0.08f),
        Terrain.Meadow => (3, 0.06f),
        _ => (10, 0.14f),
    };

    /// <summary>
    /// Value noise sampled at a wrap: corners are hashed from identity, integer-wrapped first, so the
    /// noise tiles exactly over its texture. Smoothed interpolation keeps the broad structure soft.
    /// </summary>
    public static float Noise(float u, float v, int cells, uint seed)
    {
        float Corner(int cx, int cy) =>
            Mix((uint)((cx % cells + cells) % cells * unchecked((int)2654435761u)) ^
                (uint)((cy % cells + cells) % cells * unchecked((int)2246822519u)) ^ seed) / 4294967296f;

        float x = u * cells, y = v * cells;
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = Smooth(x - x0), fy = Smooth(y - y0);

        float a = Lerp(Corner(x0, y0), Corner(x0 + 1, y0), fx);
        float b = Lerp(Corner(x0, y0 + 1), Corner(x0 + 1, y0 + 1), fx);
        return Lerp(a, b, fy);
    }

    /// <summary>
    /// Smoothstep: flat slope at 0 and 1, so cell borders show no creases.
    /// </summary>
    private static float Smooth(float t) => t * t * (3 - 2 * t);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static byte Byte(float value) => (byte)Math.Clamp((int)MathF.Round(value * 255), 0, 255);

    private static uint Mix(uint x)
    {
        x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16;
        return x;
    }
}
