/*
 * Loads a folder of settler data into one instanced mesh and draws each settler by giving its
 * instance two pose rows, a blend and a look, which the vertex shader uses to fetch every vertex
 * position from a texture. TryLoad reads figure.json, mesh.bin, vat.bin, texture.png and
 * hands.bin, builds the mesh and textures, and returns null with a message when figure.json is
 * absent or a listed read error occurs. The constructor builds a lit, painted material and a
 * translucent one with an inverted depth test, both from the same pose snippet and both on the
 * same instance set. Callers bracket Add calls with Begin and End, and each Add returns where the
 * figure's hand holds a prop.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using Settlings.Client.Core;

namespace Settlings.Client;

/// <summary>The settlers on the ground, from a folder of files: their animations (figure.json), every
/// frame of their poses (vat.bin), their mesh (mesh.bin), its paint (texture.png) and where each pose
/// holds a prop (hands.bin).</summary>
public sealed class FigureCrowd
{
    /// <summary>The figures: every pose is a row of a texture, read by the vertex shader.</summary>
    const string ShaderCode = """
        shader_type spatial;
        render_mode cull_back;

        uniform sampler2D rows : filter_nearest, repeat_disable;
        uniform sampler2D paint : filter_linear_mipmap, repeat_enable;
        uniform float player_light = 0.5;
        uniform float outfits = 1.0;
        uniform float tall = 1.0;
        varying float marked;
        varying float outfit;
        varying float high;

        void vertex() {
            POSE
        }

        void fragment() {
            // Cut off below a height (a figure at a window): the instance colour's alpha is how much shows.
            if (COLOR.a < 0.999 && high < (1.0 - COLOR.a) * tall)
                discard;
            vec3 painted = texture(paint, UV + vec2(0.0, outfit / outfits)).rgb;
            // The player's cloth: their colour, lighter and darker as the paint is.
            float light = dot(painted, vec3(0.299, 0.587, 0.114)) / player_light;
            vec3 worn = COLOR.rgb * clamp(light, 0.35, 1.5);
            ALBEDO = mix(painted, worn, step(0.5, marked)); // colours as picked: this renderer lights them as they are
            ROUGHNESS = 1.0;
            SPECULAR = 0.0;
        }
        """;

    /// <summary>The transparent figures: only the faces nearer the eye than a body are in the way.</summary>
    const string HiddenShaderCode = """
        shader_type spatial;
        render_mode unshaded, blend_mix, depth_draw_never, depth_test_inverted, cull_back;

        uniform sampler2D rows : filter_nearest, repeat_disable;
        uniform float tall = 1.0;
        varying float marked;
        varying float outfit;
        varying float high;

        void vertex() {
            POSE
            // Only what stands well in front hides a figure: its own nearer parts (an apron over the
            // vest, a hat over the head) and its neighbours don't, so the depth tested is a figure's
            // height nearer the eye.
            vec4 seen = MODELVIEW_MATRIX * vec4(VERTEX, 1.0);
            vec4 clip = PROJECTION_MATRIX * seen;
            vec4 nearer = PROJECTION_MATRIX * (seen + vec4(0.0, 0.0, 18.0, 0.0));
            clip.z = nearer.z / nearer.w * clip.w;
            POSITION = clip;
        }

        void fragment() {
            if (COLOR.a < 0.999 && high < (1.0 - COLOR.a) * tall)
                discard;
            ALBEDO = COLOR.rgb;
            ALPHA = 0.4;
        }
        """;

    /// <summary>
    /// Look packs three choices: bits 0–3 pick which one of groups 1–15 is worn, bits 4–7 pick the
    /// outfit, and group g of 16 or more shows when bit g−8 is set. For look 0x123, group 3 is
    /// worn, outfit 2 is painted and group 16 shows. Group 0 is always worn; an unworn vertex
    /// collapses to the origin. A part's low bit marks it for the player's colour.
    /// </summary>
    const string Pose = """
            int column = int(UV2.x + 0.5);
            vec3 a = texelFetch(rows, ivec2(column, int(INSTANCE_CUSTOM.x + 0.5)), 0).rgb;
            vec3 b = texelFetch(rows, ivec2(column, int(INSTANCE_CUSTOM.y + 0.5)), 0).rgb;
            int look = int(INSTANCE_CUSTOM.w + 0.5);
            int part = int(UV2.y + 0.5);
            int group = part >> 1;
            bool worn = group == 0 || (group < 16 ? group == (look & 15) : ((look >> (group - 8)) & 1) == 1);
            VERTEX = worn ? mix(a, b, INSTANCE_CUSTOM.z) : vec3(0.0);
            high = VERTEX.y;
            marked = float(part & 1);
            outfit = float((look >> 4) & 15);
        """;

    readonly Boxes3D _instances;
    /// <summary>
    /// Flat floats, 12 per hand (9 for the basis, 3 for the origin), with a right and a left hand
    /// for each pose row.
    /// </summary>
    readonly float[] _hands;
    public FigureSheet Sheet { get; }

    /// <summary>
    /// Only TryLoad calls this, after every file has been read.
    /// </summary>
    FigureCrowd(Node parent, FigureSheet sheet, Mesh mesh, Texture2D rows, Texture2D paint,
        float[] hands)
    {
        Sheet = sheet;
        _hands = hands;
        // Both shaders splice in the same Pose snippet, so the hidden pass fetches exactly the
        // vertices the lit pass draws.
        var shader = new ShaderMaterial { Shader = new Shader { Code = ShaderCode.Replace("POSE", Pose) } };
        shader.SetShaderParameter("rows", rows);
        shader.SetShaderParameter("paint", paint);
        shader.SetShaderParameter("player_light", sheet.PlayerLight);
        // At least 1, so the shader's outfit / outfits never divides by zero when the sheet lists
        // no outfits.
        shader.SetShaderParameter("outfits", (float)Math.Max(1, sheet.Outfits.Count));
        shader.SetShaderParameter("tall", sheet.Height);
        _instances = new Boxes3D(parent, shader, true, true, mesh);
        var hidden = new ShaderMaterial
        { Shader = new Shader { Code = HiddenShaderCode.Replace("POSE", Pose) } };
        // The hidden shader uses neither paint nor player_light, so only rows and tall are set.
        hidden.SetShaderParameter("rows", rows);
        hidden.SetShaderParameter("tall", sheet.Height);
        _instances.Again(parent, hidden);
    }

    /// <summary>
    /// An empty file is treated like a missing one, and the IOException is turned into a null
    /// result by TryLoad's catch.
    /// </summary>
    static byte[] Bytes(string path)
    {
        var data = Godot.FileAccess.GetFileAsBytes(path);
        if (data.Length == 0) throw new IOException($"{path} is missing or empty");
        return data;
    }

    /// <summary>The crowd in <paramref name="folder"/> — or, without the sheet, a warning and null, those
    /// settlers drawn as cuboids. <paramref name="optional"/> keeps a state with none from speaking of it.</summary>
    public static FigureCrowd TryLoad(Node parent, string folder, bool optional = false)
    {
        // Without figure.json nothing else is read; optional only silences the message.
        if (!Godot.FileAccess.FileExists($"{folder}/figure.json"))
        {
            if (!optional) GD.PrintErr($"No figure in {folder}: settlers are drawn as cuboids");
            return null;
        }

        try
        {
            var sheet = FigureSheet.Parse(System.Text.Encoding.UTF8.GetString(Bytes($"{folder}/figure.json")));
            var missing = FigureSheet.Required.Where(name => !sheet.Has(name)).ToArray();
            // Missing animations are only reported: loading goes on.
            if (missing.Length > 0 && !optional)
                GD.Print($"--figure-model: {folder} lacks {string.Join(", ", missing)} (idle is drawn instead)");
            var mesh = Bytes($"{folder}/mesh.bin");
            // mesh.bin is two int32 counts, then 9 floats per vertex, then 3 int32 indices per
            // triangle; for 100 vertices the vertex block spans bytes 8 to 3608. A truncated file
            // makes AsSpan throw ArgumentOutOfRangeException, which the catch turns into null.
            var vertices = BinaryPrimitives.ReadInt32LittleEndian(mesh);
            var triangles = BinaryPrimitives.ReadInt32LittleEndian(mesh.AsSpan(4));
            var floats = MemoryMarshal.Cast<byte, float>(mesh.AsSpan(8, vertices * 9 * 4));
            var positions = new Vector3[vertices];
            var normals = new Vector3[vertices];
            var uvs = new Vector2[vertices];
            var customs = new Vector2[vertices];
            for (var v = 0; v < vertices; v++)
            {
                var f = floats.Slice(v * 9, 9);
                uvs[v] = new Vector2(f[0], f[1]);
                normals[v] = new Vector3(f[2], f[3], f[4]);
                // X is the vertex's column in the rows texture and Y its part, which Pose splits
                // into a group and a marked bit.
                customs[v] = new Vector2(v, f[5]);
                // The vertex shader replaces these positions with ones fetched from the rows
                // texture.
                positions[v] = new Vector3(f[6], f[7], f[8]);
            }

            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = positions;
            arrays[(int)Mesh.ArrayType.Normal] = normals;
            arrays[(int)Mesh.ArrayType.TexUV] = uvs;
            arrays[(int)Mesh.ArrayType.TexUV2] = customs;
            arrays[(int)Mesh.ArrayType.Index] = MemoryMarshal.Cast<byte, int>(
                mesh.AsSpan(8 + vertices * 9 * 4, triangles * 3 * 4)).ToArray();
            var model = new ArrayMesh();
            model.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            // Bigger than the cuboids' bounds, so that off-screen culling holds for it.
            model.CustomAabb = new Aabb(new Vector3(-2f, -1f, -2f) * sheet.Height,
                new Vector3(4f, 3f, 4f) * sheet.Height);
            // One column per vertex and one row per pose, each texel three half floats (6 bytes);
            // 500 vertices by 40 rows need 120,000 bytes. Columns are read at vertex numbers, so
            // every vertex in mesh.bin needs a column.
            var rows = Image.CreateFromData(sheet.Vertices, sheet.Rows, false, Image.Format.Rgbh,
                Bytes($"{folder}/vat.bin"));
            var image = Flora.LoadImage($"{folder}/texture.png") ?? throw new IOException("no texture.png");
            // The image is decompressed first so that mipmaps can be built for the paint sampler's
            // mipmap filtering.
            if (image.IsCompressed()) image.Decompress();
            image.GenerateMipmaps();
            var hands = MemoryMarshal.Cast<byte, float>(Bytes($"{folder}/hands.bin").AsSpan()).ToArray();
            // The shipped model and optional loads stay quiet.
            if (folder != Shipped && !optional)
                GD.Print($"--figure-model: {folder}, {sheet.Triangles} triangles, {sheet.Animations.Count} " +
                         $"animations in {sheet.Rows} rows");
            return new FigureCrowd(parent, sheet, model, ImageTexture.CreateFromImage(rows),
                ImageTexture.CreateFromImage(image), hands);
        }
        catch (Exception error) when (error is IOException or FormatException or System.Text.Json.JsonException
            or System.Collections.Generic.KeyNotFoundException or ArgumentException)
        {
            // Only these exception kinds are turned into a null result; any other one propagates
            // to the caller.
            GD.PrintErr($"--figure-model: can't load {folder}: {error.Message}");
            return null;
        }
    }

    public const string Shipped = "res://art/figure";

    /// <summary>Enough to contain the draws' moving extents, the prop included.</summary>
    public Aabb Bounds { set => _instances.Bounds = value; }
    /// <summary>
    /// Begin and End bracket each round of Add calls on the shared instance set.
    /// </summary>
    public void Begin() => _instances.Begin();
    public void End() => _instances.End();

    /// <summary>A figure: its foot on the ground, the way it faces, its height and its animation at
    /// <paramref name="seconds"/>; one across a window shows no further up than what
    /// <paramref name="cut"/> leaves. Returns where its hand holds a prop, as hands.bin gives it for the
    /// pose shown.</summary>
    public Transform3D Add(Vector3 foot, float yaw, float height, string animation,
        float seconds, Color player, bool leftHand = false, int look = 0, float cut = 0f)
    {
        // Two pose rows and how far to blend from the first to the second.
        var (from, to, blend) = Sheet.At(animation, seconds);
        // A sheet height of 2 drawn at height 1.5 gives scale 0.75.
        var scale = height / Sheet.Height;
        var basis = new Basis(Vector3.Up, yaw);
        // With cut 0 the alpha is 1 and nothing is discarded; with cut 0.3 the alpha is 0.7, and
        // the shaders drop everything lower than 0.3 of the sheet's height. The Vector4 is packed
        // in the order Pose reads INSTANCE_CUSTOM x, y, z and w.
        _instances.Add(basis, foot, Vector3.One * scale,
            new Color(player.R, player.G, player.B, 1f - cut),
            new Vector4(from, to, blend, look));
        // The hand comes from whichever row the blend is nearer; for rows 5 and 6 at blend 0.7,
        // the left hand starts at (6·2+1)·12 = 156.
        var index = ((blend < .5f ? from : to) * 2 + (leftHand ? 1 : 0)) * 12;
        // Only the origin is scaled by the figure's scale, so a prop follows the figure's size in
        // its position but keeps its own size.
        var hand = new Transform3D(new Basis(
            new Vector3(_hands[index], _hands[index + 1], _hands[index + 2]),
            new Vector3(_hands[index + 3], _hands[index + 4], _hands[index + 5]),
            new Vector3(_hands[index + 6], _hands[index + 7], _hands[index + 8])),
            new Vector3(_hands[index + 9], _hands[index + 10], _hands[index + 11]) * scale);
        // The figure's yaw and foot are applied on top, putting the hand in the same space as the
        // figure.
        return new Transform3D(basis, foot) * hand;
    }
}
