/*
 * Keeps a 3D ground mesh, a sight texture and a per-tile layer texture in step with a ClientWorld.
 * Sync is the entry point: a new map goes through Create, which makes one mesh instance per band
 * of rows, allocates the textures and calls Reset. After that, a terrain version change rebuilds
 * every band through Build and refills the tile texture, a ground version change rebuilds only the
 * bands whose rows the listed height changes touch, and a sight version change uploads the sight
 * bytes again. The ground shader finds each point's triangle from the tile coordinates the mesh
 * stores as UV, so Build and the shader must split cells the same way. Every material registered
 * through Fogged shares the one sight texture.
 */
using System;
using System.Collections.Generic;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Grid;

namespace Settlings.Client;

/// <summary>The ground in 3D: a vertex on every tile's centre at its height (<see cref="Ground3D"/>),
/// in bands of rows, coloured by its terrain and, textured, wearing the terrain's layers
/// (<see cref="GroundTextures"/>, chosen per tile by <see cref="GroundLook"/>); dimmed out of sight.
/// It also holds the materials of the things standing on it, which share its sight texture.</summary>
public partial class Terrain3D : Node3D
{
    /// <summary>
    /// Rows per mesh band. Neighbouring bands share one row, so a full band holds 33 rows of
    /// vertices and 32 rows of cells.
    /// </summary>
    private const int BandRows = 32;
    /// <summary>
    /// Out of sight, the shaders scale colour by 1 - 0.55 = 0.45; fully in sight, they scale it by
    /// 1.
    /// </summary>
    private const float FogDim = 0.55f;
    /// <summary>
    /// Must match the length of the shader's yards array; SetYards drops any yards past this count.
    /// </summary>
    private const int MostYards = 16;

    /// <summary>
    /// UV carries each tile's map coordinates, so floor(UV) is the cell's corner tile, and stored()
    /// turns a map tile into its texel, shifting row y of a Rows map left by (y + 1) / 2 and
    /// clamping into the map. The fragment picks the triangle Build indexes: at f = (0.7, 0.2), f.x
    /// &gt;= f.y, so it takes corner, corner + (1, 0) and corner + (1, 1) with weights (0.3, 0.5,
    /// 0.2), and sight and painted layers blend by those weights.
    /// </summary>
    private const string GroundShader = """
        shader_type spatial;
        render_mode cull_back;

        uniform sampler2D fog : filter_linear;
        uniform float fog_dim;
        uniform bool textured = false;
        uniform sampler2D tiles : filter_nearest;
        uniform sampler2DArray ground : filter_linear_mipmap, repeat_enable;
        uniform sampler2DArray relief_map : filter_linear_mipmap, repeat_enable;
        uniform float relief = 1.0;
        uniform float detail = 0.5;
        uniform vec2 map_size = vec2(1.0);
        uniform bool rows = false;
        uniform vec4 yards[16];
        uniform int yard_count = 0;
        uniform float path_terrain;
        uniform float road_terrain;
        varying vec3 world;

        ivec2 stored(vec2 tile) {
            int y = clamp(int(tile.y), 0, int(map_size.y) - 1);
            int start = rows ? (y + 1) / 2 : 0;
            return ivec2(clamp(int(tile.x) - start, 0, int(map_size.x) - 1), y);
        }

        // Where a tile's layer is read at a point: its terrain (or its worn surface), variant and turn.
        vec3 layer(vec2 tile, vec2 p) {
            vec4 data = floor(texelFetch(tiles, stored(tile), 0) * 255.0 + 0.5);
            float wear = mod(data.a, 4.0);
            float terrain = wear > 1.5 ? road_terrain : (wear > 0.5 ? path_terrain : data.r);
            float code = wear > 0.5 ? floor(data.a / 4.0) : data.g;
            float a = floor(code / 4.0) * 1.0471976;
            vec2 uv = mat2(vec2(cos(a), sin(a)), vec2(-sin(a), cos(a))) * (p / 160.0);
            return vec3(uv, terrain * 4.0 + mod(code, 4.0));
        }

        void vertex() {
            world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
        }

        void fragment() {
            // The point's tile triangle and its weights, as the mesh splits its cells.
            vec2 t = UV, corner = floor(t), f = t - corner;
            vec2 b, c;
            vec3 w;
            if (f.x >= f.y) { b = corner + vec2(1.0, 0.0); c = corner + vec2(1.0, 1.0); w = vec3(1.0 - f.x, f.x - f.y, f.y); }
            else { b = corner + vec2(1.0, 1.0); c = corner + vec2(0.0, 1.0); w = vec3(1.0 - f.y, f.x, f.y - f.x); }
            vec3 seen = vec3(texelFetch(fog, stored(corner), 0).r, texelFetch(fog, stored(b), 0).r, texelFetch(fog, stored(c), 0).r);
            vec3 color = COLOR.rgb;
            if (textured) {
                vec3 la = layer(corner, world.xz), lb = layer(b, world.xz), lc = layer(c, world.xz);
                vec3 painted = texture(ground, la).rgb * w.x + texture(ground, lb).rgb * w.y + texture(ground, lc).rgb * w.z;
                color = mix(color, painted * COLOR.a * 2.0, detail);
                vec2 tilt = (texture(relief_map, la).rg - 0.5) * relief * 0.5;
                NORMAL_MAP = vec3(0.5 - tilt.x, 0.5 + tilt.y, 1.0);
            }
            for (int i = 0; i < yard_count; i++) {
                vec2 d = world.xz - yards[i].xy;
                float along = d.x * yards[i].z + d.y * yards[i].w, out_ = -d.x * yards[i].w + d.y * yards[i].z;
                if (along < 0.0 && out_ > -6.0 && along * along / 12544.0 + out_ * out_ / 3136.0 < 0.85)
                    color = mix(color, vec3(0.52, 0.47, 0.4), 0.85); // the paved yard
            }
            ALBEDO = color * mix(1.0 - fog_dim, 1.0, dot(seen, w));
            ROUGHNESS = 1.0;
            SPECULAR = 0.0;
        }
        """;

    /// <summary>
    /// Unlit by sight: only the vertex colour, fully rough and without specular.
    /// </summary>
    private const string BoxShader = """
        shader_type spatial;
        render_mode cull_back;

        void fragment() {
            ALBEDO = COLOR.rgb;
            ROUGHNESS = 1.0;
            SPECULAR = 0.0;
        }
        """;

    /// <summary>
    /// Reads its sight texel from the instance's custom data (x, y), which callers fill from FogUv,
    /// so a whole box dims as one.
    /// </summary>
    private const string FoggedShader = """
        shader_type spatial;
        render_mode cull_back;

        uniform sampler2D fog : filter_linear;
        uniform float fog_dim;
        varying vec2 tile;

        void vertex() {
            tile = INSTANCE_CUSTOM.xy;
        }

        void fragment() {
            ALBEDO = COLOR.rgb * mix(1.0 - fog_dim, 1.0, texture(fog, tile).r);
            ROUGHNESS = 1.0;
            SPECULAR = 0.0;
        }
        """;

    /// <summary>
    /// Shared by every band. In its tile texture, alpha mod 4 is the wear (1 path, 2 road, which
    /// swap in path_terrain or road_terrain), and the rest of alpha, or green when unworn, is a
    /// code: code mod 4 picks the variant and code / 4 turns the layer by sixths of a turn, giving
    /// layer terrain * 4 + variant. A yard paves points where along &lt; 0 and out_ &gt; -6, inside
    /// an ellipse with half-axes 112 and 56 held under 0.85.
    /// </summary>
    private readonly ShaderMaterial _ground = new() { Shader = new Shader { Code = GroundShader } };
    /// <summary>
    /// Every material that takes the sight texture; Create hands the new texture to each one, and
    /// Fogged gives a later one the current texture.
    /// </summary>
    private readonly List<ShaderMaterial> _fogged = new();
    /// <summary>
    /// One mesh instance per band, in band order, so a band number indexes it directly.
    /// </summary>
    private readonly List<MeshInstance3D> _bands = new();
    private HexMap? _map;
    /// <summary>
    /// Byte buffers behind the images: one sight byte per tile, and four tile-texture bytes per
    /// tile when textured.
    /// </summary>
    private byte[] _fog = [], _tiles = [];
    private Image? _fogImage, _tilesImage;
    private ImageTexture? _fogTexture, _tilesTexture;
    /// <summary>
    /// -1 means nothing has been drawn yet; _changesSeen counts the world's ground changes already
    /// folded into the bands.
    /// </summary>
    private int _sightVersion = -1, _terrainVersion = -1, _groundVersion = -1, _changesSeen;

    /// <summary>
    /// When false, the tile texture is never made and the shader keeps the plain vertex colour.
    /// </summary>
    public bool Textured { get; init; } = true;

    /// <summary>How deep the textures' relief looks.</summary>
    public float Relief { get; init; } = 1f;

    /// <summary>How much of the textures shows over the terrain's plain colour, 0 to 1.</summary>
    public float Detail { get; init; } = 0.5f;

    /// <summary>Boxes in their own colour, unlit by sight.</summary>
    public ShaderMaterial BoxMaterial { get; } = new() { Shader = new Shader { Code = BoxShader } };

    /// <summary>Boxes whose custom data holds their tile's <see cref="FogUv"/>, dimmed out of sight.</summary>
    public ShaderMaterial FoggedMaterial { get; } = new() { Shader = new Shader { Code = FoggedShader } };

    /// <summary>The flora's material, given the sight texture.</summary>
    public ShaderMaterial Flora { set => Fogged(value); }

    /// <summary>The scatter's material, given the sight texture.</summary>
    public ShaderMaterial Scatter { set => Fogged(value); }

    /// <summary>
    /// The boxes' own fogged material is registered from the start, so it receives the sight
    /// texture along with the rest.
    /// </summary>
    public Terrain3D() => Fogged(FoggedMaterial);

    /// <summary>A tile's spot in the sight texture.</summary>
    public static Vector4 FogUv(HexCoord tile, HexMap map) => TerrainMesh.FogUv(tile, map);

    /// <summary>
    /// fog_dim is set at once; the sight texture is given now only if a map has already been
    /// created, and otherwise Create gives it.
    /// </summary>
    private void Fogged(ShaderMaterial material)
    {
        _fogged.Add(material);
        material.SetShaderParameter("fog_dim", FogDim);
        if (_fogTexture != null) material.SetShaderParameter("fog", _fogTexture);
    }

    public override void _Ready()
    {
        // These parameters never change for the node; the layer arrays and the path and road
        // terrains are needed only when textured.
        _ground.SetShaderParameter("fog_dim", FogDim);
        _ground.SetShaderParameter("textured", Textured);
        _ground.SetShaderParameter("relief", Relief);
        _ground.SetShaderParameter("detail", Detail);
        if (Textured)
        {
            _ground.SetShaderParameter("ground", GroundTextures.Array);
            _ground.SetShaderParameter("relief_map", GroundTextures.Relief);
            // Wear levels 1 and 2 in the tile texture stand for these surfaces, which the shader
            // uses in place of the tile's own terrain.
            _ground.SetShaderParameter("path_terrain", (float)GroundLook.Surface(1));
            _ground.SetShaderParameter("road_terrain", (float)GroundLook.Surface(2));
        }
    }

    /// <summary>Forget what was drawn: the next Sync rebuilds the ground.</summary>
    public void Reset()
    {
        _terrainVersion = -1;
        _groundVersion = -1;
        _sightVersion = -1;
    }

    /// <summary>The paved yards, (x, z) of their door and (cos, sin) of their turn.</summary>
    public void SetYards(List<Vector4> yards)
    {
        // A vec4 array is set from its floats in a row.
        var shown = new float[MostYards * 4];
        // Extra yards are dropped, and the slots past count stay zero; the shader reads only
        // yard_count of them.
        int count = Math.Min(MostYards, yards.Count);
        for (int i = 0; i < count; i++)
            (shown[i * 4], shown[i * 4 + 1], shown[i * 4 + 2], shown[i * 4 + 3]) = (yards[i].X, yards[i].Y, yards[i].Z, yards[i].W);
        _ground.SetShaderParameter("yards", shown);
        _ground.SetShaderParameter("yard_count", count);
    }

    public void Sync(ClientWorld world)
    {
        var map = world.Map;
        // A different map object is caught by reference and fully set up before any version is
        // checked.
        if (!ReferenceEquals(map, _map)) Create(map);
        if (world.TerrainVersion != _terrainVersion)
        {
            // Taking the ground version and change count here means ground changes already in the
            // world are covered by this full rebuild and are not rebuilt again.
            _terrainVersion = world.TerrainVersion;
            _groundVersion = world.GroundVersion;
            _changesSeen = world.GroundChanges.Count;
            for (int band = 0; band < _bands.Count; band++) Build(band);
            if (Textured)
            {
                // Each tile writes its four bytes at index * 4, matching the Rgba8 image of Width
                // × Height.
                for (int index = 0; index < map.TileCount; index++) GroundLook.Texel(map, index, _tiles.AsSpan(index * 4, 4));
                _tilesImage!.SetData(map.Width, map.Height, false, Image.Format.Rgba8, _tiles);
                _tilesTexture!.Update(_tilesImage);
            }
        }
        else if (world.GroundVersion != _groundVersion)
        {
            _groundVersion = world.GroundVersion;
            // A tile's height moves its own vertex and the normals of the rows beside it.
            var bands = new HashSet<int>();
            // Only changes listed since the last look are walked; each one touches its own row and
            // the rows above and below it.
            for (; _changesSeen < world.GroundChanges.Count; _changesSeen++)
                for (int row = world.GroundChanges[_changesSeen].Y - 1; row <= world.GroundChanges[_changesSeen].Y + 1; row++)
                    if (row >= 0 && row < map.Height)
                    {
                        // Rows past the last band's start are clamped into the last band: on a
                        // 65-row map, whose last band runs from row 32 to row 64, row 64 gives 2
                        // and lands in band 1.
                        bands.Add(Math.Min(row / BandRows, _bands.Count - 1));
                        // The first row of a band is the last of the one before.
                        if (row % BandRows == 0 && row > 0) bands.Add(row / BandRows - 1);
                    }
            // A band touched by several changes is rebuilt once, because the set holds each band
            // only once.
            foreach (int band in bands) Build(band);
        }
        if (world.Sight.Version != _sightVersion)
        {
            // Sight is checked on its own, so it can update in the same call as a ground rebuild.
            _sightVersion = world.Sight.Version;
            world.Sight.Texels.CopyTo(_fog);
            _fogImage!.SetData(map.Width, map.Height, false, Image.Format.R8, _fog);
            _fogTexture!.Update(_fogImage);
        }
    }

    /// <summary>The bands and the sight and tile textures of a new map.</summary>
    private void Create(HexMap map)
    {
        _map = map;
        foreach (var band in _bands) band.QueueFree();
        _bands.Clear();
        // A band starts every 32 rows while that start leaves a row of cells below it. A 65-row
        // map gets bands at 0 and 32, the second ending at row 64; Max(1, ...) still gives a
        // one-row map one band.
        for (int band = 0; band * BandRows < Math.Max(1, map.Height - 1); band++)
        {
            // All bands share the one ground material, so its parameters reach all of them.
            var shown = new MeshInstance3D { Mesh = new ArrayMesh(), MaterialOverride = _ground };
            AddChild(shown);
            _bands.Add(shown);
        }
        // Fresh buffers sized for this map; the sight bytes stay zero until Sync copies in the
        // world's sight.
        _fog = new byte[map.TileCount];
        _fogImage = Image.CreateFromData(map.Width, map.Height, false, Image.Format.R8, _fog);
        _fogTexture = ImageTexture.CreateFromImage(_fogImage);
        _ground.SetShaderParameter("fog", _fogTexture);
        foreach (var material in _fogged) material.SetShaderParameter("fog", _fogTexture);
        _ground.SetShaderParameter("map_size", new Vector2(map.Width, map.Height));
        _ground.SetShaderParameter("rows", map.Shape == MapShape.Rows);
        if (Textured)
        {
            _tiles = new byte[map.TileCount * 4];
            _tilesImage = Image.CreateFromData(map.Width, map.Height, false, Image.Format.Rgba8, _tiles);
            _tilesTexture = ImageTexture.CreateFromImage(_tilesImage);
            _ground.SetShaderParameter("tiles", _tilesTexture);
        }
        // Sets the versions to -1, so the checks later in the same Sync compare against -1 and
        // redraw the new map.
        Reset();
    }

    /// <summary>One band of rows: a vertex per tile, two triangles between each four tiles on the map,
    /// split as <see cref="Ground3D.AltitudeAt"/> splits them (clockwise seen from above).</summary>
    private void Build(int band)
    {
        var map = _map!;
        var mesh = (ArrayMesh)_bands[band].Mesh;
        mesh.ClearSurfaces();
        // Rows are inclusive; bottom is also the next band's top, so the seam has vertices in both
        // meshes.
        int top = band * BandRows, bottom = Math.Min(map.Height - 1, top + BandRows);
        // On a Rows map each row starts at its own column, so the vertex grid spans the widest
        // range that any of the band's rows covers.
        int left = int.MaxValue, right = int.MinValue;
        for (int y = top; y <= bottom; y++)
        {
            left = Math.Min(left, map.RowStart(y));
            right = Math.Max(right, map.RowStart(y) + map.Width - 1);
        }
        int columns = right - left + 1;
        var vertices = new Vector3[columns * (bottom - top + 1)];
        var normals = new Vector3[vertices.Length];
        var tangents = new float[vertices.Length * 4];
        var colors = new Color[vertices.Length];
        var uvs = new Vector2[vertices.Length];
        var indices = new List<int>();
        for (int y = top; y <= bottom; y++)
            for (int x = left; x <= right; x++)
            {
                var tile = new HexCoord(x, y);
                // Grid slots without a tile keep zero data; no triangle refers to them, because a
                // triangle needs all its corners on the map.
                if (!map.Contains(tile)) continue;
                // Slots run row by row, so tile (x, y) and tile (x + 1, y + 1) are columns + 1
                // apart, which the indices below rely on.
                int at = (y - top) * columns + x - left;
                var foot = Ground3D.At(tile, map);
                vertices[at] = new Vector3(foot.X, foot.Y, foot.Z);
                float Height(float dx, float dz) => Ground3D.HeightAt(map, foot.X + dx, foot.Z + dz);
                // Central differences of the ground height 10 units to either side, over a rise of
                // 20, give the slope; on flat ground the normal is (0, 20, 0), straight up.
                normals[at] = new Vector3(Height(-10, 0) - Height(10, 0), 20, Height(0, -10) - Height(0, 10)).Normalized();
                // The relief's x runs east, as the layers are laid.
                (tangents[at * 4], tangents[at * 4 + 3]) = (1f, 1f);
                var (r, g, b) = Palette.Terrain(map.Drawn(tile));
                // A little from tile to tile, so a stretch of one terrain is not one sheet; the
                // alpha carries half the light the texture is drawn with.
                float light = 1f + (uint)(x * 73856093 ^ y * 19349663) % 7 * 0.008f;
                // The hash of x and y modulo 7 gives a step from 0 to 6, so light runs from 1.000
                // to 1.048; alpha is then at most 0.524, and the shader doubles it back.
                colors[at] = new Color(r * light, g * light, b * light, light / 2f);
                // The shader floors these map coordinates to find the cell, so they must be the
                // tile's own x and y, not its texel.
                uvs[at] = new Vector2(x, y);
                // A cell is split along its diagonal to (1, 1), so no triangle is made without
                // that tile; each half also needs its own third corner, so a map edge can leave
                // one half.
                if (y < bottom && map.Contains(tile + new HexCoord(1, 1)))
                {
                    if (map.Contains(tile + new HexCoord(1, 0))) indices.AddRange([at, at + 1, at + columns + 1]);
                    if (map.Contains(tile + new HexCoord(0, 1))) indices.AddRange([at, at + columns + 1, at + columns]);
                }
            }
        // The surfaces were already cleared, so a band without triangles, such as a one-row map's,
        // is simply left empty.
        if (indices.Count == 0) return;
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.Normal] = normals;
        arrays[(int)Mesh.ArrayType.Tangent] = tangents;
        arrays[(int)Mesh.ArrayType.Color] = colors;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
    }
}
