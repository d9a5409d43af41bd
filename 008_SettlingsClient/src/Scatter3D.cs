using System;
using System.Collections.Generic;
using Godot;

namespace Settlings.Client;

/// <summary>
/// The ground's clothing in pieces of the land: grass-like shards, flowers, ferns, reeds, pads and stones,
/// each kind one generated mesh drawn many times over, coloured per piece, dimmed by the fog map and
/// swaying in a light wind.
/// </summary>
public sealed class Scatter3D
{
    /// <summary>The kinds of piece, each its own mesh and so its own <see cref="Boxes3D"/> batch.</summary>
    public enum Piece { Grass, TallGrass, Flowers, Fern, Bullrush, Pads, Stones }

    /// <summary>The shader shared by every batch: colours by tone, the <i>marked</i> parts in the second colour, dimmed by the <c>fog</c> map per tile, and bent by a light wind.</summary>
    private const string ShaderCode = @"shader_type spatial;
render_mode cull_disabled;

uniform sampler2D fog : filter_linear;
uniform float fog_dim;
varying vec2 tile;
varying vec3 second;
varying float marked;
varying float shade;

void vertex() {
    tile = INSTANCE_CUSTOM.xy;
    second = vec3(floor(INSTANCE_CUSTOM.z / 256.0) / 255.0, mod(INSTANCE_CUSTOM.z, 256.0) / 255.0, INSTANCE_CUSTOM.w);
    marked = UV2.x;
    shade = UV.x;
    // A light wind: tips lean to and fro, each piece in its own time by where it stands.
    vec3 at = (MODEL_MATRIX * vec4(0.0, 0.0, 0.0, 1.0)).xyz;
    float gust = sin(TIME * 1.4 + at.x * 0.045 + at.z * 0.06) + 0.5 * sin(TIME * 2.3 + at.x * 0.11);
    VERTEX.x += gust * 0.22 * UV2.y;
    VERTEX.z += gust * 0.10 * UV2.y;
}

void fragment() {
    vec3 shown = mix(COLOR.rgb, second, step(0.5, marked)) * shade;
    shown *= mix(1.0 - fog_dim, 1.0, texture(fog, tile).r);
    ALBEDO = shown; // colours as picked for the screen, as the ground's are
    // Lit as the ground it stands on: thin leaves seen from both sides would flicker by their own.
    NORMAL = normalize((VIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz);
    ROUGHNESS = 1.0;
    SPECULAR = 0.0;
}";

    private readonly Boxes3D[] _layers;

    public ShaderMaterial Material { get; } = new()
    {
        Shader = new() { Code = ShaderCode },
    };

    /// <summary>One batch per piece, all under the same material.</summary>
    public Scatter3D(Node parent)
    {
        // Every kind of piece gets a batch, so a new enum value is picked up here and in Build.
        Piece[] pieces = Enum.GetValues<Piece>();
        _layers = new Boxes3D[pieces.Length];
        foreach (Piece piece in pieces)
        {
            // Each batch is stored at the piece's enum value, so the Piece values must stay 0, 1,
            // 2… with no gaps. Otherwise this index and the one in Add fall outside the array.
            _layers[(int)piece] = new Boxes3D(parent, Material, shadows: true, cutoutColor: false, Build(piece));
        }
    }

    public Aabb Bounds
    {
        set
        {
            // All batches share one bounds box, since the pieces are spread over the same ground.
            foreach (Boxes3D layer in _layers)
            {
                layer.Bounds = value;
            }
        }
    }

    public int Count { get; private set; }

    public void Begin()
    {
        // Count adds up the pieces of every kind since the last Begin. Add calls belong between
        // Begin and End.
        Count = 0;
        foreach (Boxes3D layer in _layers)
        {
            layer.Begin();
        }
    }

    public void End()
    {
        foreach (Boxes3D layer in _layers)
        {
            layer.End();
        }
    }

    /// <summary>
    /// One piece standing on the ground at <paramref name="foot"/>, turned <paramref name="yaw"/> round the
    /// up-axis and scaled evenly by <paramref name="size"/>; its second colour and fog tile ride in the custom data.
    /// </summary>
    public void Add(Piece piece, Vector3 foot, float yaw, float size, Color colour, Color second, Vector4 fog)
    {
        Count++;
        var data = new Vector4(
            fog.X,
            fog.Y,
            Mathf.Floor(Mathf.Clamp(second.R, 0f, 1f) * 255f) * 256f + Mathf.Floor(Mathf.Clamp(second.G, 0f, 1f) * 255f),
            second.B);
        // The rotation is a turn about Up only. The scale is the same on all axes, so the pieces
        // are never stretched.
        _layers[(int)piece].Add(new Basis(Vector3.Up, yaw), foot, new Vector3(size, size, size), colour, data);
    }

    /// <summary>A point out from the foot, <paramref name="angle"/> round and <paramref name="far"/> away, <paramref name="high"/> up.</summary>
    private static Vector3 Out(float angle, float far, float high) =>
        new(Mathf.Cos(angle) * far, high, Mathf.Sin(angle) * far);

    /// <summary>
    /// One mesh per kind of piece, built from a fixed seed so every run gives the same shapes; toned from
    /// dark at the root to light at the tip, with the <i>marked</i> parts taking the piece's second colour.
    /// </summary>
    private static ArrayMesh Build(Piece piece)
    {
        // Each kind gets its own fixed seed, 17 plus 7919 per step: Grass 17, TallGrass 7936 and
        // so on. Shapes are the same on every run, but no two kinds share a sequence.
        var shape = new Shape(17u + ((uint)piece * 7919u));
        switch (piece)
        {
            case Piece.Grass: // short cropped blades standing in clumps about their own root
                for (int clump = 0; clump < 16; clump++)
                {
                    float angle = shape.Between(0f, 2f * Mathf.Pi);
                    float far = shape.Between(0f, 2.6f);
                    float lean = shape.Between(2.4f, 4.6f);
                    // Blades further out are wider. At the furthest reach of 2.6 a blade is 1.8
                    // wide, against 0.5 at the root.
                    float width = 0.5f + far * 0.5f;
                    shape.Blade(
                        Out(angle, far, 0f),
                        Out(angle, far + width * 0.5f, lean * 0.6f),
                        Out(angle, far + width * 1.6f, lean),
                        width: shape.Between(0.9f, 1.4f),
                        dark: 0.55f,
                        light: 1.08f);
                }

                break;

            case Piece.TallGrass: // tall wide blades carried out by their own lean
                for (int clump = 0; clump < 22; clump++)
                {
                    float angle = shape.Between(0f, 2f * Mathf.Pi);
                    float far = shape.Between(0f, 2.0f);
                    float lean = shape.Between(4.0f, 7.5f);
                    shape.Blade(
                        Out(angle, far, 0f),
                        Out(angle, far + 0.8f, lean * 0.7f),
                        Out(angle, far + 2.6f + lean * 0.2f, lean * 0.92f),
                        width: shape.Between(0.7f, 1.1f),
                        dark: 0.5f,
                        light: 1.1f);
                }

                break;

            case Piece.Flowers: // low short leaves with a few short stems crowned by small flowers
                // The leaves are widest at the root, at 1.3, and rise to a height of 1.8.
                for (int clump = 0; clump < 10; clump++)
                {
                    float angle = shape.Between(0f, 2f * Mathf.Pi);
                    float far = shape.Between(0f, 3f);
                    shape.Blade(
                        Out(angle, far, 0f),
                        Out(angle, far + 0.5f, 1.2f),
                        Out(angle, far + 1.5f, 1.8f),
                        width: 1.3f,
                        dark: 0.5f,
                        light: 0.9f);
                }

                for (int stem = 0; stem < 12; stem++)
                {
                    float angle = shape.Between(0f, 2f * Mathf.Pi);
                    float far = shape.Between(0.3f, 3.6f);
                    float height = shape.Between(1.8f, 3.8f);
                    Vector3 root = Out(angle, far, 0f);
                    Vector3 crown = root + new Vector3(shape.Between(-0.4f, 0.4f), height, shape.Between(-0.4f, 0.4f));
                    shape.Rod(root, crown, thick: 0.1f, thin: 0.08f, dark: 0.45f, light: 0.7f, sway: 1f, sides: 3);
                    Vector3 facing = new Vector3(shape.Between(-0.5f, 0.5f), 1f, shape.Between(-0.5f, 0.5f)).Normalized();
                    shape.Disc(crown,
                        facing,
                        radius: shape.Between(0.8f, 1.3f),
                        sides: 6,
                        middle: 0.55f,
                        edge: 1.1f,
                        mark: 1f,
                        sway: height * 0.5f);
                }

                break;

            case Piece.Fern:
                {
                    // A fern is nine fronds carried out of a root, each rising off the ground and bowing down
                    // toward its end, made of a strand of blades with a leaf to either side.
                    const int BladesInFrond = 5;
                    const float ToSide = 0.5f;      // how far along the blade each leaf's tip sits
                    static Vector3 Along(float angle, float reach, float rise, float wp)
                    {
                        // The frond rises and then falls. At the root the bow is sin(0.12π) ≈
                        // 0.37. The bow reaches 1 at wp 0.475, and at the end it is sin(0.92π) ≈
                        // 0.25.
                        var bow = Mathf.Sin(Mathf.Pi * Mathf.Min(1f, (wp * 0.8f) + 0.12f)); // the heaving-up then the bowing-down
                        // This shrinks the height further along the frond, down to 0.65 at the
                        // end.
                        var ease = 1f - (0.35f * wp); // and the whole of it easing off toward the end
                        return Out(angle, reach * wp, rise * bow * ease);
                    }

                    for (int frond = 0; frond < 9; frond++)
                    {
                        var angle = (2f * Mathf.Pi * frond / 9f) + shape.Between(-0.2f, 0.2f);
                        var reach = shape.Between(4.5f, 6.5f);
                        var rise = shape.Between(2.2f, 3.6f);
                        var side = Out(angle + (Mathf.Pi / 2f), 1f, 0f); // a unit, at right angles to the frond's run
                        for (int blade = 0; blade < BladesInFrond; blade++)
                        {
                            float from = blade / (float)BladesInFrond;
                            float to = (blade + 1) / (float)BladesInFrond;
                            float dip = 1.5f * (1f - (0.8f * from)); // the leaves are widest at the root
                            Vector3 a = Along(angle, reach, rise, from);
                            Vector3 b = Along(angle, reach, rise, to);
                            // Sway follows height, and the outer corner gets a bigger share (0.4
                            // against 0.3), so the frond's end moves more than its root.
                            var swayA = a.Y * 0.3f;
                            var swayB = b.Y * 0.4f;
                            var dark = 0.6f + (0.45f * to); // lighter toward the frond's end
                            // The root corner is always toned 0.55. The other two corners share a
                            // tone that brightens from 0.69 to 1.05 toward the end.
                            shape.Triangle(a, a + (side * dip) + ((b - a) * ToSide), b, 0.55f, dark, dark, 0f, swayA, swayB, swayB); // one leaf
                            shape.Triangle(a, b, a - (side * dip) + ((b - a) * ToSide), 0.55f, dark, dark, 0f, swayA, swayB, swayB); // the other
                        }
                    }

                    break;
                }

            case Piece.Bullrush:
                for (int stalk = 0; stalk < 12; stalk++)
                {
                    float angle = shape.Between(0f, 2f * Mathf.Pi);
                    float far = shape.Between(0f, 2.2f);
                    float height = shape.Between(7f, 11.5f);
                    shape.Blade(
                        Out(angle, far, 0f),
                        Out(angle, far + 0.5f, height * 0.65f),
                        Out(angle, far + 1.6f, height),
                        width: shape.Between(0.6f, 0.9f),
                        dark: 0.5f,
                        light: 1.05f);
                }

                for (int head = 0; head < 4; head++)
                {
                    float angle = shape.Between(0f, 2f * Mathf.Pi);
                    float far = shape.Between(0f, 1.6f);
                    float height = shape.Between(9f, 12.5f);
                    Vector3 root = Out(angle, far, 0f);
                    Vector3 tip = root + new Vector3(shape.Between(-0.6f, 0.6f), height, shape.Between(-0.6f, 0.6f));
                    shape.Rod(root, tip, thick: 0.12f, thin: 0.1f, dark: 0.5f, light: 0.85f, sway: 1f, sides: 3);
                    Vector3 below = root.Lerp(tip, 0.76f);
                    // This thick part near the top of the stalk, from 76% to 95% of its height, is
                    // marked, so it takes the second colour.
                    shape.Rod(below, root.Lerp(tip, 0.95f), thick: 0.42f, thin: 0.42f, dark: 0.8f, light: 1.05f, mark: 1f, sway: 1f, sides: 5);
                }

                break;

            case Piece.Pads: // flat circles lying on the ground
                for (int pad = 0; pad < 6; pad++)
                {
                    float angle = (2f * Mathf.Pi * pad / 6f) + shape.Between(-0.4f, 0.4f);
                    // The first pad always sits at the middle. The rest are spread round about one
                    // per sixth of a turn.
                    float far = pad == 0 ? 0f : shape.Between(2.2f, 4.6f);
                    // Each pad lies 0.01 higher than the one before. Overlapping flat pads are
                    // then never in the same plane.
                    shape.Disc(Out(angle, far, 0.12f + (pad * 0.01f)),
                        Vector3.Up,
                        radius: shape.Between(1.3f, 2.2f),
                        sides: 8,
                        middle: 0.75f,
                        edge: 1.05f,
                        mark: 0f,
                        sway: 0f,
                        gap: 1f);
                }

                // The small marked mound among the pads takes the second colour.
                shape.Blob(new Vector3(1.4f, 0.55f, 0.9f), new Vector3(0.7f, 0.5f, 0.7f), below: 0.85f, above: 1.1f, mark: 1f);
                break;

            case Piece.Stones:
                shape.Blob(new Vector3(0f, 0.5f, 0f), new Vector3(2.0f, 1.2f, 1.5f), below: 0.6f, above: 1.08f);
                shape.Blob(new Vector3(2.2f, 0.3f, 0.9f), new Vector3(1.1f, 0.7f, 0.9f), below: 0.6f, above: 1.02f);
                shape.Blob(new Vector3(-1.3f, 0.25f, -1.6f), new Vector3(0.9f, 0.55f, 1.1f), below: 0.6f, above: 1f);
                shape.Blob(new Vector3(0.6f, 0.2f, 2.3f), new Vector3(0.6f, 0.4f, 0.5f), below: 0.6f, above: 0.95f);
                break;
        }

        return shape.Mesh();
    }

    /// <summary>One mesh under construction: flat triangles, each corner toned, marked and swaying on its own.</summary>
    private sealed class Shape
    {
        private readonly List<Vector3> _points = [];
        private readonly List<Vector2> _shades = [];
        private readonly List<Vector2> _marks = [];
        private uint _seed;

        public Shape(uint seed) => _seed = seed;

        /// <summary>The next number from the mesh's own seeded sequence, 0 to 1.</summary>
        public float Next()
        {
            // A linear congruential step. The uint arithmetic wraps modulo 2^32, which this relies
            // on.
            _seed = (_seed * 1664525u) + 1013904223u;
            // This keeps 16 bits from the middle of the state and divides by 0xffff, so both 0 and
            // 1 itself can come out.
            return (float)((_seed >> 8) & 0xffff) / 0xffff;
        }

        public float Between(float low, float high) => low + ((high - low) * Next());

        /// <summary>One vertex: where, its toning — the UV channel — its <i>marked</i> weight 0 or 1 and how much it tips with the wind, from 0 planted upward — together the UV2 channel.</summary>
        private void Point(Vector3 at, float shade, float mark, float sway)
        {
            _points.Add(at);
            _shades.Add(new Vector2(shade, 0f));
            _marks.Add(new Vector2(mark, sway));
        }

        /// <summary>One flat triangle; each corner toned and swaying on its own, all marked alike.</summary>
        public void Triangle(Vector3 a, Vector3 b, Vector3 c, float sa, float sb, float sc, float mark, float wa, float wb, float wc)
        {
            Point(a, sa, mark, wa);
            Point(b, sb, mark, wb);
            Point(c, sc, mark, wc);
        }

        /// <summary>
        /// A blade from <paramref name="root"/> out through <paramref name="bend"/> to a point at
        /// <paramref name="tip"/>: three flat facets narrowing from the root to nothing.
        /// </summary>
        public void Blade(Vector3 root, Vector3 bend, Vector3 tip, float width,
            float dark = 0.55f, float light = 1.08f, float mark = 0f)
        {
            Vector3 run = (tip - root).Cross(Vector3.Up); // the blade's own sideways
            // When the tip is straight above the root, the cross product with Up is zero and
            // cannot be normalised. Right is used as the sideways direction instead.
            Vector3 side = (run.LengthSquared() < 1e-6f ? Vector3.Right : run.Normalized()) * (width / 2f);
            Vector3 a = root - side;
            Vector3 b = root + side;
            Vector3 c = bend - (side * 0.75f);
            Vector3 d = bend + (side * 0.75f);
            float middle = (dark + light) / 2f;
            // A point's sway scales the shader's wind push. The root corners are given 0, so the
            // blade stays planted while its tip leans.
            var tipSway = tip.Y * 0.5f;   // how far the tip carries when the wind tugs it, by its height
            var bendSway = bend.Y * 0.5f; // and the bend, by the same reckoning
            Triangle(a, b, d, dark, dark, middle, mark, 0f, 0f, bendSway);    // the root facet, shadowed
            Triangle(a, d, c, dark, middle, middle, mark, 0f, bendSway, bendSway); // the lower facet, midway
            Triangle(c, d, tip, middle, middle, light, mark, bendSway, bendSway, tipSway); // and the upper, sunlit
        }

        /// <summary>A flat round cap turned <paramref name="normal"/>, its middle toned one way and its rim another, leaving out the first <paramref name="gap"/> sides.</summary>
        public void Disc(Vector3 centre, Vector3 normal, float radius, int sides,
            float middle, float edge, float mark, float sway, float gap = 0f)
        {
            Vector3 sideways = normal.Cross(Vector3.Forward);
            // Same guard as in Blade. A normal along Forward gives a zero cross product, so Right
            // stands in.
            sideways = sideways.LengthSquared() < 1e-4f ? Vector3.Right : sideways.Normalized();
            Vector3 across = normal.Cross(sideways).Normalized();
            for (int side = 0; side < sides; side++)
            {
                // Leaving out the first gap sides leaves a notch open. The pads pass 1, giving
                // each a missing wedge.
                if (side < gap)
                {
                    continue;
                }

                float first = (2f * Mathf.Pi * side / sides) + 0f;
                float second = (2f * Mathf.Pi * (side + 1) / sides) + 0f;
                Vector3 at = centre + (sideways * Mathf.Cos(first) + across * Mathf.Sin(first)) * radius;
                Vector3 to = centre + (sideways * Mathf.Cos(second) + across * Mathf.Sin(second)) * radius;
                Triangle(centre, at, to, middle, edge, edge, mark, sway, sway, sway);
            }
        }

        /// <summary>
        /// A lumpy mound: rings of six points about the up-axis from bottom to top, every other ring turned
        /// half a side, toned lower to higher.
        /// </summary>
        /// <param name="below">Toning at the base.</param>
        /// <param name="above">Toning at the top.</param>
        public void Blob(Vector3 centre, Vector3 radii,
            float below = 0.55f, float above = 1.08f, float mark = 0f, float sway = 0f)
        {
            Vector3 At(int ring, int side)
            {
                // Ring 0 lies at the bottom pole (−π/2) and ring 4 at the top pole (+π/2). The
                // rings between are spaced π/4 apart.
                float up = ((Mathf.Pi * ring / 4f) - (Mathf.Pi / 2f)) * 1f;
                // Odd rings are turned half a side, so each band zig-zags rather than forming
                // squares.
                float round = 2f * Mathf.Pi * (side + ((ring % 2) * 0.5f)) / 6f;
                return centre + new Vector3(Mathf.Cos(up) * Mathf.Cos(round) * radii.X,
                    Mathf.Sin(up) * radii.Y,
                    Mathf.Cos(up) * Mathf.Sin(round) * radii.Z);
            }

            float Shade(int ring) => Mathf.Lerp(below, above, ring / 4f);

            for (int ring = 0; ring < 4; ring++)
            {
                for (int side = 0; side < 6; side++)
                {
                    Vector3 a = At(ring, side);
                    Vector3 b = At(ring, side + 1);
                    Vector3 c = At(ring + 1, side);
                    Vector3 d = At(ring + 1, side + 1);
                    float down = Shade(ring);
                    float up = Shade(ring + 1);
                    // All six points of ring 0 fall on the bottom pole, so a triangle with two
                    // corners there would have no area. It is left out.
                    if (ring > 0)
                    {
                        Triangle(a, b, (ring % 2) == 0 ? c : d, down, down, up, mark, sway, sway, sway);
                    }

                    // Ring 4 is the top pole, so in the last band the triangle with two corners up
                    // there would have no area. It is left out.
                    if (ring < 3)
                    {
                        Triangle((ring % 2) == 0 ? b : a, d, c, down, up, up, mark, sway, sway, sway);
                    }
                }
            }
        }

        /// <summary>A tapering rod about the straight between its ends, toned dark at the root and light at the tip.</summary>
        public void Rod(Vector3 from, Vector3 to, float thick, float thin,
            float dark, float light, float mark = 0f, float sway = 0f, int sides = 5)
        {
            Vector3 along = (to - from).Normalized();
            // A rod close to vertical would give an almost zero cross product with Up, so Right is
            // the helper axis once the run's Y passes 0.9.
            Vector3 seed = Mathf.Abs(along.Y) > 0.9f ? Vector3.Right : Vector3.Up;
            Vector3 across = along.Cross(seed).Normalized();
            Vector3 through = along.Cross(across);
            for (int side = 0; side < sides; side++)
            {
                float first = (2f * Mathf.Pi * side / sides) + 0f;
                float second = (2f * Mathf.Pi * (side + 1) / sides) + 0f;
                Vector3 a = across * Mathf.Cos(first) + through * Mathf.Sin(first);
                Vector3 b = across * Mathf.Cos(second) + through * Mathf.Sin(second);
                // Sway scales with height, as in Blade. The rod's own sway factor can stop it
                // altogether with 0.
                var first_sway = from.Y * 0.5f * sway;
                var second_sway = to.Y * 0.5f * sway;
                Triangle(from + (a * thick), from + (b * thick), to + (b * thin), dark, dark, light, mark, first_sway, first_sway, second_sway);
                Triangle(from + (a * thick), to + (b * thin), to + (a * thin), dark, light, light, mark, first_sway, second_sway, second_sway);
            }
        }

        /// <summary>The mesh built: upward-facing normals, the per-vertex data (toning, marked, sway) through the UV channels.</summary>
        public ArrayMesh Mesh()
        {
            var normals = new Vector3[_points.Count];
            // Every normal points up. The shader replaces NORMAL with the ground's up anyway, so
            // these only fill the array.
            Array.Fill(normals, Vector3.Up);
            // The surface array needs one slot per ArrayType. Slots left unset stay empty.
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Godot.Mesh.ArrayType.Max);
            arrays[(int)Godot.Mesh.ArrayType.Vertex] = _points.ToArray();
            arrays[(int)Godot.Mesh.ArrayType.Normal] = normals;
            // The shader reads the tone from UV.x, and UV2 carries the marked weight and the wind
            // sway.
            arrays[(int)Godot.Mesh.ArrayType.TexUV] = _shades.ToArray();
            arrays[(int)Godot.Mesh.ArrayType.TexUV2] = _marks.ToArray();
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays);
            return mesh;
        }
    }
}
