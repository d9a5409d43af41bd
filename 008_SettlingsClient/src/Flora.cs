using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Settlings.Client;

/// <summary>The shipped trees, rocks and scrub: one set of models, their bark, leaves and rock
/// painted once, and a shader that colours each tree's bark by its vertices' colour, tints its
/// leaves and its clumps by its own season and shade, darkens it towards its foot, and clouds what
/// the fog hides. <c>Begin</c>/<c>End</c> bracket a batch of standing plants,
/// <c>BeginMoving</c>/<c>EndMoving</c> a batch of falling ones.</summary>
public sealed class Flora
{
    public ShaderMaterial Material { get; } = new()
    {
        Shader = new Shader { Code = ShaderCode },
    };

    private readonly Dictionary<string, List<Model>> _models = new();
    /// <summary>
    /// This order is each layer's index in the texture array, and the mesh layer values refer to
    /// it. The shader treats index 0 as bark and everything above it as leaves or rock, so bark
    /// must stay first.
    /// </summary>
    private static readonly string[] Layers = { "bark", "cypress", "leaves", "rock" };

    public const string Shipped = "res://art/flora";

    /// <summary>The flora in <c>folder</c>, or null when the folder has none or it cannot be
    /// read; the game then draws nothing of it.</summary>
    public static Flora? TryLoad(Node parent, string folder)
    {
        // A folder without flora.json is simply empty of flora, so it gets no warning. Only a
        // broken set gets one.
        if (!FileAccess.FileExists(folder + "/flora.json")) return null;
        try { return new Flora(parent, folder); }
        catch (Exception error)
        when (error is IOException or JsonException or InvalidDataException or KeyNotFoundException)
        {
            GD.PushWarning($"Flora in {folder} not loaded: {error.Message}");
            return null;
        }
    }

    private Flora(Node parent, string folder)
    {
        // One set of layers, one size, so the one table of slants serves them all.
        Godot.Collections.Array<Image> layers = [];
        Godot.Collections.Array<Image> slants = [];
        var size = 0;

        foreach (var name in Layers)
        {
            var image = LoadImage($"{folder}/{name}.png");
            if (image == null || image.IsEmpty()) throw new InvalidDataException($"no {name}.png");
            if (image.IsCompressed()) image.Decompress();
            // Every layer is converted to Rgba8 so that the array's images share a format.
            if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
            // The first layer fixes the size for all the others. A texture array needs every image
            // to share one size and format.
            if (size == 0) size = image.GetWidth();
            if (image.GetWidth() != size || image.GetHeight() != size)
                image.Resize(size, size, Image.Interpolation.Lanczos);
            // The slopes come from the paint as it was, before its own mips make the picture.
            slants.Add(GroundTextures.Slopes(image, size));
            // Mipmaps are built only after the slopes are taken, so the slopes see the full-size
            // paint.
            image.GenerateMipmaps(false);
            layers.Add(image);
        }

        var array = new Texture2DArray();
        array.CreateFromImages(layers);
        var slopes = new Texture2DArray();
        slopes.CreateFromImages(slants);
        Material.SetShaderParameter("paint", array);
        Material.SetShaderParameter("relief_map", slopes);

        using var document = JsonDocument.Parse(Bytes($"{folder}/flora.json"));
        foreach (var entry in document.RootElement.GetProperty("models").EnumerateArray())
        {
            var size3 = entry.GetProperty("size");
            var offset = entry.GetProperty("offset");
            var mesh = ReadMesh($"{folder}/{entry.GetProperty("file").GetString()}");
            var kind = entry.GetProperty("kind").GetString()!;
            if (!_models.TryGetValue(kind, out var list)) _models[kind] = list = [];
            // Standing and falling plants each get their own boxes over the same mesh. Then one
            // batch's Begin and End leave the other batch's instances alone.
            var model = new Model(
                new Boxes3D(parent, Material, true, true, mesh),
                new Boxes3D(parent, Material, true, true, mesh),
                new Vector3(size3[0].GetSingle(), size3[1].GetSingle(), size3[2].GetSingle()),
                new Vector2(offset[0].GetSingle(), offset[1].GetSingle()));
            list.Add(model);
        }

        // The trees, not the rock and the scrub scattered between them.
        Trees = _models.Keys.Where(k => k is not ("rock" or "bush" or "cactus" or "acacia")).Order(StringComparer.Ordinal).ToArray();
        if (Trees.Length == 0) throw new InvalidDataException("no tree models");
    }

    private static byte[] Bytes(string path)
    {
        var data = FileAccess.GetFileAsBytes(path);
        // A missing file also comes back as empty bytes. Either way the error reaches TryLoad,
        // which warns and returns null.
        if (data.Length == 0) throw new InvalidDataException($"{path} is missing or empty");
        return data;
    }

    /// <summary>A png as a picture: the imported texture when the package holds one, otherwise
    /// the file itself from disk; null when neither is there.</summary>
    internal static Image? LoadImage(string path)
    {
        // A packed export may hold only the imported texture and not the raw png, so the import is
        // tried first.
        if (path.StartsWith("res://") && ResourceLoader.Exists(path))
        {
            if (ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse) is { } texture)
                return texture.GetImage();
        }
        var filesystem = path.StartsWith("res://") ? ProjectSettings.GlobalizePath(path) : path;
        return File.Exists(filesystem) ? Image.LoadFromFile(filesystem) : null;
    }

    /// <summary>A mesh file as the art pipeline writes it: the counts of vertices and triangles,
    /// each vertex's position, normal, uv, layer and colour, then the triangles' indices.</summary>
    private static ArrayMesh ReadMesh(string path)
    {
        using var reader = new BinaryReader(new MemoryStream(Bytes(path)));
        var vertices = (int)reader.ReadUInt32();
        var indices = (int)reader.ReadUInt32();
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        for (var v = 0; v < vertices; v++)
        {
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            tool.SetNormal(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
            tool.SetUV(new Vector2(reader.ReadSingle(), reader.ReadSingle()));
            // The layer travels in UV2.x. The shader rounds it to the nearest whole index, so 1.98
            // reads as layer 2.
            tool.SetUV2(new Vector2(reader.ReadSingle(), 0));
            // Vertex alpha is fixed at 1 here. The shader reads COLOR.a as the instance's kept
            // share.
            tool.SetColor(new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 1));
            tool.AddVertex(position);
        }
        // The header counts triangles, so three indices are read for each one.
        for (var i = 0; i < indices * 3; i++) tool.AddIndex((int)reader.ReadUInt32());
        tool.GenerateTangents();
        return tool.Commit();
    }

    /// <summary>Whether the renderer has this one; a world that cannot is missing its art.</summary>
    public bool Has(string kind) => _models.ContainsKey(kind);

    /// <summary>The bounds every model's boxes, standing and moving, are drawn within.</summary>
    public Aabb Bounds
    {
        // Standing and moving boxes are given the same bounds, so a plant is culled alike in
        // either state.
        set
        {
            foreach (var kind in _models.Values)
                foreach (var model in kind)
                    model.Boxes.Bounds = model.Moving.Bounds = value;
        }
    }

    public void Begin()
    {
        foreach (var kind in _models.Values)
            foreach (var model in kind)
                model.Boxes.Begin();
    }

    /// <summary>One standing plant: <c>pick</c> chooses among the kind's models, which stands
    /// with its foot on <c>foot</c>, turned by <c>yaw</c>.</summary>
    public void Add(string kind, uint pick, Vector3 foot, float scale, float yaw, float warmth,
                    float light, Vector4 fog)
    {
        // Any pick value works because it wraps over the kind's models: with 3 models, pick 7
        // takes model 1. The kind must already be loaded, or the dictionary throws
        // KeyNotFoundException. A listed kind always has at least one model, so the modulo never
        // divides by zero.
        var model = _models[kind][(int)(pick % (uint)_models[kind].Count)];
        // These are the X and Z columns of a turn by yaw about up, the same ones AddMoving uses.
        // With yaw 0, offset (1, 2) and scale 2, the centre is foot + (2, 0, 4).
        var along = new Vector3(Mathf.Cos(yaw), 0, -Mathf.Sin(yaw));
        var across = new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw));
        var centre = foot + (along * model.Offset.X + across * model.Offset.Y) * scale;
        // White leaves alpha at 1, so the shader never cuts a standing crown. The fog coordinates,
        // warmth and light go to INSTANCE_CUSTOM.
        model.Boxes.AddStanding(centre, model.Size * scale, yaw, Colors.White,
            new Vector4(fog.X, fog.Y, warmth, light));
    }

    public void End()
    {
        foreach (var kind in _models.Values)
            foreach (var model in kind)
                model.Boxes.End();
    }

    public void BeginMoving()
    {
        foreach (var kind in _models.Values)
            foreach (var model in kind)
                model.Moving.Begin();
    }

    /// <summary>One moving tree: rooted at its foot, turned by <c>yaw</c> and tipped by
    /// <c>lean</c>; <c>kept</c> is how much of the crown is left, 0 to 1, and the shader cuts the
    /// rest away clump by clump.</summary>
    public void AddMoving(string kind, uint pick, Vector3 foot, float scale, float yaw, Basis lean,
                          float kept, float warmth, float light, Vector4 fog)
    {
        var model = _models[kind][(int)(pick % (uint)_models[kind].Count)];
        var turned = new Basis(Vector3.Up, yaw);
        var size = model.Size * scale;
        var offset = turned.X * model.Offset.X + turned.Z * model.Offset.Y;
        // Moving boxes are placed by their centre, so half the height is added to lift the foot
        // onto the ground. For size.Y 10, the centre sits 5 above the foot.
        var centre = offset * scale + new Vector3(0, size.Y / 2, 0);
        // The model is turned first and the lean tips the turned model about its foot.
        model.Moving.Add(lean * turned, foot + lean * centre, size, new Color(1, 1, 1, kept),
            new Vector4(fog.X, fog.Y, warmth, light));
    }

    public float Height(string kind, uint pick, float scale)
    {
        var model = _models[kind][(int)(pick % (uint)_models[kind].Count)];
        return model.Size.Y * scale;
    }

    public void EndMoving()
    {
        foreach (var kind in _models.Values)
            foreach (var model in kind)
                model.Moving.End();
    }

    private sealed record Model(Boxes3D Boxes, Boxes3D Moving, Vector3 Size, Vector2 Offset);

    /// <summary>The kinds whose models are trees, everything but the rock and the scrub, in
    /// ordinal order.</summary>
    public string[] Trees { get; private set; } = [];

    /// <summary>
    /// In the shader, a clump's hash depends only on its UV square. As kept falls, the clumps that
    /// are gone stay gone, and none return. The shader also assumes each model fills a unit box
    /// centred on its origin, so height runs from 0 at the foot to 1 at the top.
    /// </summary>
    private const string ShaderCode = """
shader_type spatial;
render_mode cull_back;

uniform sampler2DArray paint : filter_linear_mipmap, repeat_enable;
uniform sampler2DArray relief_map : filter_linear_mipmap, repeat_enable;
uniform sampler2D fog : filter_linear;
uniform float fog_dim;
uniform float relief = 2.0;
uniform vec3 bark_mean = vec3(0.40, 0.29, 0.20);
varying vec2 tile;
varying float layer;
varying float height;
varying vec2 tint;
varying float kept;

void vertex() {
    tile = INSTANCE_CUSTOM.xy;
    tint = INSTANCE_CUSTOM.zw; // warmth (-1 blue-green to 1 yellow, beyond it autumn rust) and lightness
    layer = UV2.x;
    kept = COLOR.a; // the instance's: how much of the crown is left on a felled tree
    height = VERTEX.y + 0.5; // the model fills a unit box: 0 at its foot, 1 at its top
}

void fragment() {
    vec3 at = vec3(UV, floor(layer + 0.5));
    if (at.z > 0.5 && kept < 0.999) {
        // A felled tree's crown goes clump by clump as its branches are cut off.
        vec2 clump = floor(UV); // each clump's coordinates lie in a square of their own
        if (fract(sin(dot(clump, vec2(12.9898, 78.233))) * 43758.5453) >= kept)
            discard;
    }
    vec3 shown = texture(paint, at).rgb;
    if (at.z < 0.5) {
        // Bark takes its tree's own colour (the vertex's): the paint gives the strokes, light and dark.
        float light = dot(shown, vec3(0.3, 0.6, 0.1)) / dot(bark_mean, vec3(0.3, 0.6, 0.1));
        shown = COLOR.rgb * mix(vec3(light), shown / bark_mean, 0.3);
    } else {
        // Leaves and rock: the paint, tinted by the model's clumps and by each tree's own season and shade.
        float warm = max(tint.x, 0.0), cool = max(-tint.x, 0.0);
        shown *= COLOR.rgb * vec3(1.0 + 0.55 * warm - 0.25 * cool, 1.0 + 0.12 * warm, 1.0 - 0.45 * min(warm, 2.0) + 0.3 * cool) * tint.y;
    }
    shown *= mix(0.78, 1.06, smoothstep(0.0, 0.8, height)); // darker towards the ground, under the crown
    shown *= mix(1.0 - fog_dim, 1.0, texture(fog, tile).r);
    vec2 tilt = (texture(relief_map, at).rg - 0.5) * relief * 0.5;
    NORMAL_MAP = vec3(0.5 - tilt.x, 0.5 + tilt.y, 1.0);
    ALBEDO = shown; // colours as picked for the screen: this renderer lights them as they are
    ROUGHNESS = 1.0;
    SPECULAR = 0.0;
}
""";
}
