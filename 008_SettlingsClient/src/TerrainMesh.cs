/*
 * Keeps the map's ground drawn as a grid of mesh chunks whose vertices sit at tile centres, plus
 * two small per-tile textures the shader reads: sight and, when textured, packed terrain data.
 * _Ready must run first, because it makes the material that Create hands to every chunk and that
 * receives the textures. Each Sync compares the world's map reference and its terrain, ground and
 * sight versions with the ones last drawn. A new map relays chunks and textures, a terrain change
 * rebuilds every chunk, an altitude change rebuilds only the chunks near the changed tiles, and a
 * sight change reuploads the fog bytes. Build lays out one chunk's vertices and triangles from
 * VertexColor and the layout helpers.
 */
using System;
using System.Collections.Generic;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Grid;

namespace Settlings.Client;

/// <summary>
/// The whole map, drawn as ONE mesh (in chunks) instead of a thousand tile sprites: a vertex per
/// tile CENTRE, lit by its slope, with triangles between neighbouring centres, so every tile meets
/// every neighbour without seams. The work also moves off the CPU's per-frame loop onto the GPU's.
/// Textured, a triangle samples its tiles' own terrain textures, blended across its weights with
/// mipmaps and by the textures' height detail, with shallows, shore foam, rock on steep ground and
/// worn paths and roads. Ground that is not in sight is dimmed by the sight texture. Rebuilt
/// wholesale when the terrain changes, and chunk by chunk where the ground's altitude changes.
/// </summary>
public partial class TerrainMesh : Node2D
{
    /// <summary>
    /// The fragment stage turns UV back into a fractional axial tile: UV times axial_size, less a
    /// half, so a vertex at axial x 3 gives t.x 3. It splits that unit cell along the same diagonal
    /// Build uses and weights the three corner tiles barycentrically. Fog and tile data are fetched
    /// per corner at the clamped storage texel, so ghost vertices read their row's end tile.
    /// Untextured, it only dims the vertex colour. Textured, it recovers the vertex light from
    /// alpha and blends the corners' textures. Tile data channels are r terrain, g texture code, b
    /// altitude, and a wear plus four times a code.
    /// </summary>
    private const string ShaderCode = """
        shader_type canvas_item;

        uniform sampler2D fog : filter_nearest;
        uniform float fog_dim;
        uniform bool textured = false;
        uniform sampler2D tiles : filter_nearest;
        uniform sampler2DArray ground : filter_linear_mipmap, repeat_enable;
        uniform vec2 map_size = vec2(1.0); // tiles in a row, rows: the fog's and tiles' textures, in the map's storage order
        uniform vec2 axial_size = vec2(1.0); // the axial box round the map: UV times this is a point's axial tile
        uniform bool rows = false; // the map is in offset rows: cut straight along its sides
        uniform float right_edge = 1e9; // a map in rows: where its right side lies (flat x; its left is 0)
        uniform float texture_span = 160.0;
        uniform float variants = 4.0;
        uniform float water_terrain;
        uniform float shallows_terrain;
        uniform float rock_terrain;
        uniform float cleared_terrain;
        uniform float road_terrain;
        uniform vec3 water_color;

        const float TILE_WIDTH = 20.0;
        const float ROW_HEIGHT = 16.0;

        vec2 flat_at(vec2 t) { return vec2(t.x * TILE_WIDTH - t.y * TILE_WIDTH * 0.5, t.y * ROW_HEIGHT); }

        int row_start(int y) { return rows ? (y + 1) / 2 : 0; }

        // An axial tile's texel in the map's storage order, clamped onto the map (the nearest tile
        // of its row: the ghost vertices past a row's ends take its end tile's).
        ivec2 stored(vec2 tile) {
            int y = clamp(int(tile.y), 0, int(map_size.y) - 1);
            return ivec2(clamp(int(tile.x) - row_start(y), 0, int(map_size.x) - 1), y);
        }

        bool on_map(vec2 tile) {
            int y = int(tile.y), x = int(tile.x) - row_start(y);
            return y >= 0 && y < int(map_size.y) && x >= 0 && x < int(map_size.x);
        }

        vec4 tile_data(vec2 tile) { return floor(texelFetch(tiles, stored(tile), 0) * 255.0 + 0.5); }

        float fog_at(vec2 tile) { return texelFetch(fog, stored(tile), 0).r; }

        vec2 turn(vec2 uv, float steps) {
            float a = steps * 1.0471976;
            float c = cos(a), s = sin(a);
            return vec2(c * uv.x - s * uv.y, s * uv.x + c * uv.y);
        }

        // A terrain's texture at a point: code is its variant plus 4 times its turn.
        vec4 layer(vec2 p, float terrain, float code, float time) {
            vec2 uv = turn(p / texture_span, floor(code / 4.0));
            if (abs(terrain - water_terrain) < 0.5)
                uv += vec2(sin(time * 0.5 + p.y * 0.04), cos(time * 0.4 + p.x * 0.04)) * 0.012 + vec2(time * 0.003, time * 0.002);
            return texture(ground, vec3(uv, terrain * variants + mod(code, 4.0)));
        }

        float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }

        float noise(vec2 p) {
            vec2 i = floor(p), f = fract(p);
            f = f * f * (3.0 - 2.0 * f);
            return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), f.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), f.x), f.y);
        }

        float is(float terrain, float which) { return abs(terrain - which) < 0.5 ? 1.0 : 0.0; }

        void fragment() {
            // The point's axial tile, and the triangle of tiles it lies in with its weights.
            vec2 t = UV * axial_size - 0.5;
            vec2 p = flat_at(t);
            if (rows && (p.x < 0.0 || p.x > right_edge))
                discard; // the half tiles past a map's straight sides
            vec2 corner = floor(t), f = t - corner;
            vec2 a = corner, b, c;
            vec3 w;
            if (f.x >= f.y) { b = corner + vec2(1.0, 0.0); c = corner + vec2(1.0, 1.0); w = vec3(1.0 - f.x, f.x - f.y, f.y); }
            else { b = corner + vec2(1.0, 1.0); c = corner + vec2(0.0, 1.0); w = vec3(1.0 - f.y, f.x, f.y - f.x); }
            float seen = dot(w, vec3(fog_at(a), fog_at(b), fog_at(c)));
            float dim = mix(1.0 - fog_dim, 1.0, seen);
            if (!textured) {
                COLOR = vec4(COLOR.rgb * dim, 1.0);
            } else {
                float light = COLOR.a + 0.5;
                vec4 da = tile_data(a), db = tile_data(b), dc = tile_data(c);
                vec4 sa = layer(p, da.r, da.g, TIME), sb = layer(p, db.r, db.g, TIME), sc = layer(p, dc.r, dc.g, TIME);

                // Height-shaped blend: the higher detail of each texture wins near the meeting line.
                vec3 hw = w + vec3(sa.a, sb.a, sc.a) * 0.6;
                vec3 bw = max(hw - (max(hw.x, max(hw.y, hw.z)) - 0.22), 0.0);
                bw /= bw.x + bw.y + bw.z;
                vec3 color = sa.rgb * bw.x + sb.rgb * bw.y + sc.rgb * bw.z;

                // Water: shallows are see-through water over their bed, and foam rides the shore.
                vec3 water = vec3(is(da.r, water_terrain), is(db.r, water_terrain), is(dc.r, water_terrain));
                vec3 shallow = vec3(is(da.r, shallows_terrain), is(db.r, shallows_terrain), is(dc.r, shallows_terrain));
                float shallows = dot(bw, shallow);
                float ripple = noise(p * 0.12 + vec2(TIME * 0.6, TIME * 0.4)) * noise(p * 0.07 - vec2(TIME * 0.3, 0.0));
                color = mix(color, mix(color, water_color, 0.45) + ripple * 0.10, shallows);
                float wet = dot(w, water + shallow * 0.6);
                float band = smoothstep(0.2, 0.45, wet) * (1.0 - smoothstep(0.45, 0.7, wet));
                float foam = band * (0.55 + 0.45 * sin(TIME * 1.3 + noise(p * 0.15) * 6.0)) * step(0.01, dot(w, water));
                color = mix(color, vec3(0.90, 0.93, 0.92), foam * 0.55);

                // Rock on steep ground, by the triangle's rise (not under water).
                vec3 altitude = vec3(da.b, db.b, dc.b);
                float rise = max(altitude.x, max(altitude.y, altitude.z)) - min(altitude.x, min(altitude.y, altitude.z));
                float steep = smoothstep(1.5, 3.5, rise) * (1.0 - dot(bw, water + shallow));
                if (steep > 0.0) {
                    vec4 rock = layer(p, rock_terrain, da.g, TIME);
                    color = mix(color, rock.rgb, clamp(steep * 1.5 - 0.25 + (rock.a - 0.5) * 0.8, 0.0, 1.0));
                }

                // Broad colour variation across the ground.
                color *= 1.0 + (noise(p / 240.0) - 0.5) * 0.16;
                color += vec3(0.02, 0.01, -0.02) * (noise(p / 97.0 + 17.0) - 0.5) * 2.0;

                // Worn ground on the tile nearest this point: a path (and cleared
                // ground) is sunk a step, with a rim of the higher ground beside it and a lit cut
                // edge; a road is cobbles laid level with the ground, the stones set into it.
                vec2 nearest = a;
                vec4 dn = da;
                float best = distance(p, flat_at(a));
                if (distance(p, flat_at(b)) < best) { nearest = b; dn = db; best = distance(p, flat_at(b)); }
                if (distance(p, flat_at(c)) < best) { nearest = c; dn = dc; }
                float wear = mod(dn.a, 4.0);
                if (wear > 0.5) {
                    bool road = wear > 1.5;
                    vec2 centre = flat_at(nearest);
                    float edge = 1e6, edge_wear = 0.0;
                    vec2 facing = vec2(0.0);
                    vec2 steps[6] = vec2[](vec2(1.0, 0.0), vec2(1.0, 1.0), vec2(0.0, 1.0), vec2(-1.0, 0.0), vec2(-1.0, -1.0), vec2(0.0, -1.0));
                    for (int i = 0; i < 6; i++) {
                        vec2 next = nearest + steps[i];
                        if (!on_map(next))
                            continue;
                        float next_wear = mod(tile_data(next).a, 4.0);
                        // A path's edges are where it meets higher ground: unworn, or a road. A
                        // road's are where it meets unworn ground (a path beside it cuts its own).
                        if (road ? next_wear > 0.5 : abs(next_wear - 1.0) < 0.5)
                            continue;
                        vec2 across = flat_at(next) - centre;
                        float span = length(across);
                        float e = span * 0.5 - dot(p - centre, across / span);
                        if (e < edge) { edge = e; edge_wear = next_wear; facing = across / span; }
                    }
                    float code = floor(dn.a / 4.0);
                    float e = edge + (noise(p * 0.35) - 0.5) * 1.6;
                    if (road) {
                        // Cobbles level with the ground: at its edge the stones give way to the
                        // ground between them, by their own height detail, with a dark joint.
                        vec4 stones = layer(p, road_terrain, code, TIME);
                        float set = clamp((e - 0.8) / 2.4 + (stones.a - 0.5) * 1.2, 0.0, 1.0);
                        float joint = 1.0 - 0.25 * (1.0 - abs(set * 2.0 - 1.0)) * step(0.001, set) * step(set, 0.999);
                        color = mix(color, stones.rgb, set) * joint;
                    } else {
                        vec3 floor_color = layer(p, cleared_terrain, code, TIME).rgb * 0.93;
                        vec3 rim_color = edge_wear > 1.5 ? layer(p, road_terrain, code, TIME).rgb : color;
                        float rim = 2.2, cut = 2.2;
                        // The cut faces into the hollow; light comes from the upper left.
                        float lit = dot(-facing, normalize(vec2(-1.0, -1.0)));
                        if (e < rim)
                            color = rim_color;
                        else if (e < rim + cut)
                            color = mix(rim_color, floor_color, (e - rim) / cut) * (0.74 + 0.42 * lit);
                        else
                            color = floor_color * (1.0 - 0.22 * max(-lit, 0.0) * (1.0 - smoothstep(0.0, 3.0, e - rim - cut)));
                    }
                }

                COLOR = vec4(color * light * dim, 1.0);
            }
        }
        """;
    /// <summary>
    /// The material for standing sprites: each instance's custom data carries its tile's spot in
    /// the sight texture, and the sprite dims where that tile is out of sight.
    /// </summary>
    private const string StandingShaderCode = """
        shader_type canvas_item;

        uniform sampler2D fog : filter_linear;
        uniform float fog_dim;
        varying vec2 tile;

        void vertex() {
            tile = INSTANCE_CUSTOM.xy;
        }

        void fragment() {
            float seen = texture(fog, tile).r;
            COLOR.rgb *= mix(1.0 - fog_dim, 1.0, seen);
        }
        """;
    /// <summary>How far ground out of sight dims; also the darkest a slope shades its ground.</summary>

    private const float FogDim = 0.55f;

    /// <summary>How much ground turned toward a light dims (by the slope's pull across its axis) or
    /// brightens (away) — the slope facing showing at a glance.</summary>
    private const float SlopeLight = 0.07f;

    /// <summary>
    /// Tiles per chunk edge. Neighbouring chunks share their edge row and column of vertices.
    /// </summary>
    private const int ChunkTiles = 64;

    /// <summary>
    /// One mesh instance per chunk, row-major: chunk (cx, cy) sits at cy * _chunksX + cx.
    /// </summary>
    private MeshInstance2D[] _chunks = [];

    /// <summary>
    /// Chunk count across, set by Create.
    /// </summary>
    private int _chunksX;

    /// <summary>
    /// Chunk count down, set by Create.
    /// </summary>
    private int _chunksY;

    /// <summary>
    /// Whether the map is in offset rows, whose vertex range runs one ghost column past each side.
    /// </summary>
    private bool _rows;

    /// <summary>
    /// First axial x covered by vertices: -1 for a rows map (the ghost column), else 0. Chunk
    /// columns count from here.
    /// </summary>
    private int _firstX;

    /// <summary>
    /// Last axial x covered by vertices: map.Columns for a rows map, else Columns - 1.
    /// </summary>
    private int _lastX;

    /// <summary>
    /// The map last laid out; Sync compares it by reference, so any new map object relays
    /// everything even if it has the same size.
    /// </summary>
    private HexMap? _map;

    /// <summary>
    /// Shared by every chunk; made in _Ready, so Create and Sync need _Ready to have run first.
    /// </summary>
    private ShaderMaterial? _material;

    /// <summary>
    /// One byte per tile in storage order, the backing bytes of the sight texture.
    /// </summary>
    private byte[] _fog = [];

    /// <summary>
    /// An R8 image, Width by Height, over _fog; the texture below is its GPU copy, shared with
    /// StandingMaterial.
    /// </summary>
    private Image? _fogImage;

    private ImageTexture? _fogTexture;

    /// <summary>
    /// The world's sight version last uploaded; set to -1 by Create so the next Sync uploads into
    /// the new fog texture.
    /// </summary>
    private int _sightVersion = -1;

    /// <summary>
    /// Terrain version last drawn; Reset sets it to -1 to force a full rebuild.
    /// </summary>
    private int _terrainVersion = -1;

    /// <summary>
    /// Ground version last drawn; a mismatch with an unchanged terrain version takes the
    /// chunk-by-chunk path.
    /// </summary>
    private int _altitudeVersion = -1;

    /// <summary>
    /// How many entries of world.GroundChanges are already drawn; the next altitude pass starts
    /// reading at this index, so it relies on that list only growing by appending.
    /// </summary>
    private int _altitudeChangesSeen;

    /// <summary>
    /// Material for standing sprites, given the same fog texture and dim as the ground.
    /// </summary>
    public ShaderMaterial StandingMaterial { get; } = new() { Shader = new Shader { Code = StandingShaderCode } };

    /// <summary>
    /// Four bytes per tile in storage order, written by GroundLook.Texel and read by the shader as
    /// terrain, texture code, altitude and wear.
    /// </summary>
    private byte[] _tiles = [];

    /// <summary>
    /// An Rgba8 image over _tiles, and its texture below; both are only made when Textured.
    /// </summary>
    private Image? _tilesImage;

    private ImageTexture? _tilesTexture;

    /// <summary>Whether the ground wears its terrain textures, or only its vertex colours.</summary>
    public bool Textured { get; init; } = true;

    /// <summary>The world units a terrain texture spans before it repeats.</summary>
    private const float TextureSpan = 160f;

    /// <summary>A tile's spot in the sight texture, which holds the map's tiles in their storage
    /// order: the centre of its texel.</summary>
    public static Vector4 FogUv(HexCoord tile, HexMap map)
        => new((map.ColumnOf(tile) + 0.5f) / map.Width, (tile.Y + 0.5f) / map.Height, 0f, 0f);

    /// <summary>
    /// Creates the ground material and sets the parameters that don't depend on a map; map-sized
    /// textures and sizes come later in Create.
    /// </summary>
    public override void _Ready()
    {
        _material = new ShaderMaterial { Shader = new Shader { Code = ShaderCode } };
        // The same dim for ground and standing sprites, so a sprite darkens as much as the unseen
        // ground under it.
        _material.SetShaderParameter("fog_dim", FogDim);
        StandingMaterial.SetShaderParameter("fog_dim", FogDim);
        _material.SetShaderParameter("textured", Textured);
        // Untextured, the shader never samples the ground textures or terrain ids, so they are
        // left unset.
        if (!Textured)
        {
            return;
        }
        _material.SetShaderParameter("ground", GroundTextures.Array);
        _material.SetShaderParameter("texture_span", TextureSpan);
        // Matches the four variants per terrain that the shader's layer index assumes: terrain
        // times variants, plus the variant.
        _material.SetShaderParameter("variants", 4f);
        _material.SetShaderParameter("water_terrain", (float)Terrain.Water);
        _material.SetShaderParameter("shallows_terrain", (float)Terrain.Shallows);
        _material.SetShaderParameter("rock_terrain", (float)Terrain.Mountain);
        _material.SetShaderParameter("cleared_terrain", (float)Terrain.Cleared);
        _material.SetShaderParameter("road_terrain", (float)Terrain.Road);
        // The plain water palette colour, which the shader mixes into shallows.
        _material.SetShaderParameter("water_color", TerrainColor(Terrain.Water));
    }

    /// <summary>Forget what was drawn — the next Sync rebuilds even if the world didn't change.</summary>
    public void Reset()
    {
        // With both at -1, the next Sync takes the full-rebuild branch.
        _terrainVersion = -1;
        _altitudeVersion = -1;
    }

    /// <summary>
    /// Brings the drawn ground up to date with the world; each stage is guarded by a version
    /// compare, so an unchanged world costs only the compares.
    /// </summary>
    public void Sync(ClientWorld world)
    {
        var map = world.Map;
        // Create ends with Reset, so unless the world's terrain version is itself -1, the branch
        // below rebuilds every chunk in this same call.
        if (!ReferenceEquals(map, _map))
        {
            Create(map);
        }
        if (world.TerrainVersion != _terrainVersion)
        {
            _terrainVersion = world.TerrainVersion;
            // The full rebuild covers altitude too, so the ground version and the change count are
            // marked as handled.
            _altitudeVersion = world.GroundVersion;
            // Every chunk is rebuilt below, so every altitude change so far is already in.
            _altitudeChangesSeen = world.GroundChanges.Count;
            for (var cy = 0; cy < _chunksY; cy++)
            {
                for (var cx = 0; cx < _chunksX; cx++)
                {
                    Build(cx, cy);
                }
            }
            if (Textured)
            {
                // Every tile's texel is repacked before one upload.
                for (var index = 0; index < map.TileCount; index++)
                {
                    GroundLook.Texel(map, index, _tiles.AsSpan(index * 4, 4));
                }
                UploadTiles(map);
            }
        }
        else if (world.GroundVersion != _altitudeVersion)
        {
            // Altitude-only change: only the tiles listed since the last pass are redrawn.
            _altitudeVersion = world.GroundVersion;
            // A set, so a chunk touched by many changed tiles is still built once.
            var rebuilt = new HashSet<(int Cx, int Cy)>();
            while (_altitudeChangesSeen < world.GroundChanges.Count)
            {
                var tile = world.GroundChanges[_altitudeChangesSeen];
                // Guarded by Contains, so a listed tile off the map changes no texel but still
                // marks nearby chunks.
                if (Textured && map.Contains(tile))
                {
                    GroundLook.Texel(map, map.IndexOf(tile), _tiles.AsSpan(map.IndexOf(tile) * 4, 4));
                }
                // A tile's altitude feeds its own vertex and, through VertexColor's slope,
                // vertices one step away on each axis, so vertex columns T-1 to T+1 change. A
                // vertex on a chunk boundary, such as column 64, also lies on the previous chunk's
                // right edge, which column 63 finds; hence offsets -2 to 1. Example: tile x 65
                // marks columns 63 to 66, so chunks 0 and 1.
                for (var dy = -2; dy <= 1; dy++)
                {
                    for (var dx = -2; dx <= 1; dx++)
                    {
                        // Every chunk holding a vertex this tile's altitude lights or lifts.
                        var column = tile.X + dx - _firstX;
                        var row = tile.Y + dy;
                        // The >= 0 tests matter because integer division rounds toward zero, so -1
                        // / 64 would give chunk 0 and not fall off the grid.
                        if (column >= 0 && row >= 0 && column / ChunkTiles < _chunksX && row / ChunkTiles < _chunksY)
                        {
                            rebuilt.Add((column / ChunkTiles, row / ChunkTiles));
                        }
                    }
                }
                // Advanced per entry, so the next pass resumes right after the last tile handled.
                _altitudeChangesSeen++;
            }
            foreach (var (cx, cy) in rebuilt)
            {
                Build(cx, cy);
            }
            // One upload covers every texel changed in this pass.
            if (Textured)
            {
                UploadTiles(map);
            }
        }
        // Sight is checked apart from the ground, so fog updates even when no chunk was rebuilt.
        if (world.Sight.Version == _sightVersion)
        {
            return;
        }
        _sightVersion = world.Sight.Version;
        // The world's sight bytes, one per tile in storage order, go into the buffer behind the
        // image.
        world.Sight.Texels.CopyTo(_fog.AsSpan());
        // SetData replaces the image's contents; Update pushes them into the existing texture that
        // both materials already hold.
        _fogImage!.SetData(map.Width, map.Height, false, Image.Format.R8, _fog);
        _fogTexture!.Update(_fogImage);
    }

    /// <summary>Lays out a new map: its chunks, its sight texture and (textured) its tiles' data texture.</summary>
    private void Create(HexMap map)
    {
        // Old chunks are queued for freeing, not freed at once.
        foreach (var chunk in _chunks)
        {
            chunk.QueueFree();
        }
        _map = map;
        _rows = map.Shape == MapShape.Rows;
        // A rows map's vertices span axial x from -1 to Columns, one ghost past each side.
        _firstX = _rows ? -1 : 0;
        _lastX = _rows ? map.Columns : map.Columns - 1;
        // Chunks share edge columns, so each one spans ChunkTiles steps. Example: 100 columns, not
        // rows, gives a span of 99, and (99 + 64) / 64 = 2 chunks covering 0 to 64 and 64 to 99.
        _chunksX = (_lastX - _firstX + ChunkTiles) / ChunkTiles;
        // Ceiling of Height over ChunkTiles. Example: 100 rows gives 2 chunks, covering rows 0 to
        // 64 and 64 to 99.
        _chunksY = (map.Height + ChunkTiles - 1) / ChunkTiles;
        _chunks = new MeshInstance2D[_chunksX * _chunksY];
        for (var index = 0; index < _chunks.Length; index++)
        {
            // Each chunk gets an empty ArrayMesh, which Build fills, and the shared material.
            _chunks[index] = new MeshInstance2D { Mesh = new ArrayMesh(), Material = _material };
            AddChild(_chunks[index]);
        }
        _fog = new byte[map.TileCount];
        _fogImage = Image.CreateFromData(map.Width, map.Height, false, Image.Format.R8, _fog);
        _fogTexture = ImageTexture.CreateFromImage(_fogImage);
        _material!.SetShaderParameter("fog", _fogTexture);
        StandingMaterial.SetShaderParameter("fog", _fogTexture);
        // Makes the next sight compare upload into this new texture.
        _sightVersion = -1;
        if (Textured)
        {
            // Four bytes per tile, filled by the terrain branch of Sync that the Reset below
            // forces.
            _tiles = new byte[map.TileCount * 4];
            _tilesImage = Image.CreateFromData(map.Width, map.Height, false, Image.Format.Rgba8, _tiles);
            _tilesTexture = ImageTexture.CreateFromImage(_tilesImage);
            _material.SetShaderParameter("tiles", _tilesTexture);
        }
        _material.SetShaderParameter("map_size", new Vector2(map.Width, map.Height));
        // The shader multiplies UV by this to get axial tiles; Build sets UVs with the same
        // Columns and Height, so the two must agree.
        _material.SetShaderParameter("axial_size", new Vector2(map.Columns, map.Height));
        _material.SetShaderParameter("rows", _rows);
        // In flat x, where the shader discards the half tiles beyond a rows map's right side.
        _material.SetShaderParameter("right_edge", (map.Width - 0.5f) * HexLayout.TileWidth);
        Reset();
    }

    /// <summary>
    /// Pushes the whole _tiles buffer to the GPU; callers fill the bytes first.
    /// </summary>
    private void UploadTiles(HexMap map)
    {
        _tilesImage!.SetData(map.Width, map.Height, false, Image.Format.Rgba8, _tiles);
        _tilesTexture!.Update(_tilesImage);
    }

    // Whether a grid point is a vertex: on one of the map's rows, and within the row's tiles. A rows
    // map's vertices run one tile past each end (the ghosts), for the shader to cut straight.
    bool IsVertex(HexMap map, int x, int y) =>
        ((uint)y < (uint)map.Height && map.ColumnOf(new HexCoord(x, y)) >= (_rows ? -1 : 0) && map.ColumnOf(new HexCoord(x, y)) <= (_rows ? map.Width : map.Width - 1));

    /// <summary>
    /// The tile a vertex stands for: a ghost vertex takes its row's nearest real tile, exactly as
    /// the fragment's own clamp does.
    /// </summary>
    static HexCoord SourceOf(HexMap map, int x, int y)
        => map.At(Math.Clamp(map.ColumnOf(new HexCoord(x, y)), 0, map.Width - 1), y);

    /// <summary>
    /// Fills chunk (cx, cy). Its vertex grid spans axial x from left to right and rows from top to
    /// bottom, inclusive, and it shares its last column and row with the next chunk.
    /// </summary>
    private void Build(int cx, int cy)
    {
        var map = _map!;
        var left = _firstX + cx * ChunkTiles;
        var top = cy * ChunkTiles;
        // Clipped to the last vertex column; left + ChunkTiles is also the next chunk's first
        // column.
        var right = Math.Min(_lastX, left + ChunkTiles);
        var bottom = Math.Min(map.Height - 1, top + ChunkTiles);
        var mesh = (ArrayMesh)_chunks[cy * _chunksX + cx].Mesh;
        mesh.ClearSurfaces();
        // A zero-width or zero-height chunk has no cell to triangulate, and its cleared mesh stays
        // empty.
        if (right <= left || bottom <= top)
        {
            return; // map narrower than one chunk
        }
        // The arrays hold a slot for every grid point; points that aren't vertices keep their
        // defaults, and no triangle uses them.
        var columns = right - left + 1;
        var rows = bottom - top + 1;
        var vertices = new Vector2[columns * rows];
        var colors = new Color[vertices.Length];
        var uvs = new Vector2[vertices.Length];
        for (var sy = top; sy <= bottom; sy++)
        {
            for (var sx = left; sx <= right; sx++)
            {
                if (!IsVertex(map, sx, sy))
                {
                    continue;
                }
                var tile = new HexCoord(sx, sy);
                // For a real tile, the source is the tile itself; a ghost takes its row's end
                // tile.
                var source = SourceOf(map, sx, sy);
                var index = (sy - top) * columns + (sx - left);
                // The vertex's own centre, moved by its source tile's lift.
                var (x, y) = HexLayout.Center(tile);
                var (lx, ly) = HexLayout.Lifted(source, map);
                var (ox, oy) = HexLayout.Center(source);
                // Centre plus lift minus the source's centre: a real tile lands at its lifted
                // position, and a ghost at its own centre, shifted by the same offset as its
                // source.
                vertices[index] = new Vector2(x + lx - ox, y + ly - oy);
                colors[index] = VertexColor(map, source);
                // The half puts the vertex on the texel centre; the shader subtracts it back, so
                // the vertex reads exactly tile sx, sy.
                uvs[index] = new Vector2((sx + 0.5f) / map.Columns, (sy + 0.5f) / map.Height);
            }
        }
        // Capacity for two triangles, six indices, per cell.
        var indices = new List<int>((columns - 1) * (rows - 1) * 6);
        for (var sy = 0; sy < rows - 1; sy++)
        {
            for (var sx = 0; sx < columns - 1; sx++)
            {
                var x = left + sx;
                var y = top + sy;
                var a = sy * columns + sx;
                var b = a + 1;
                var c = a + columns;
                var d = c + 1;
                // A cell is only split if its corners a (x, y) and d (x+1, y+1) are both vertices,
                // since both of its triangles share that diagonal.
                if (!IsVertex(map, x, y) || !IsVertex(map, x + 1, y + 1))
                {
                    continue;
                }
                // Triangle a, b, d: the half where f.x >= f.y in the shader, which picks the same
                // three tiles.
                if (IsVertex(map, x + 1, y))
                {
                    indices.AddRange([a, b, d]);
                }
                // Triangle a, d, c: the shader's other half, where f.y > f.x.
                if (IsVertex(map, x, y + 1))
                {
                    indices.AddRange([a, d, c]);
                }
            }
        }
        // With no triangles, the chunk keeps the surfaces cleared above and draws nothing.
        if (indices.Count == 0)
        {
            return;
        }
        var surface = new Godot.Collections.Array();
        // The mesh arrays need a slot for every array type; the slots not set below stay empty.
        surface.Resize((int)Mesh.ArrayType.Max);
        surface[(int)Mesh.ArrayType.Vertex] = vertices;
        surface[(int)Mesh.ArrayType.Color] = colors;
        surface[(int)Mesh.ArrayType.TexUV] = uvs;
        surface[(int)Mesh.ArrayType.Index] = indices.ToArray();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, surface);
    }

    /// <summary>
    /// The terrain palette colour, varied a little per tile, then scaled by a slope light that is
    /// also stored in alpha.
    /// </summary>
    static Color VertexColor(HexMap map, HexCoord tile)
    {
        var color = TerrainColor(map.Drawn(tile));
        // A little per-tile variation, so a stretch of one terrain doesn't read as one sheet.
        var hash = (uint)(tile.X * 73856093 ^ tile.Y * 19349663);
        // hash % 7 is 0 to 6, which lightens by 0 to 0.048.
        color = color.Lightened(hash % 7 * 0.008f);
        // Slope along the axial x axis: half the rise from the left neighbour to the right one.
        var across = (AltitudeAt(1, 0) - AltitudeAt(-1, 0)) / 2f;
        // Slope along the rows, averaged over the two neighbours on each side.
        var along = (AltitudeAt(1, 1) + AltitudeAt(0, 1) - AltitudeAt(-1, -1) - AltitudeAt(0, -1)) / 4f;
        // Example: right at 3 and left at 1 give across 1; (1,1) and (0,1) at 2 with (-1,-1) and
        // (0,-1) at 0 give along 1. Light is then 1 + 0.07 × 2 = 1.14, and alpha is 0.64. The
        // clamp keeps light between FogDim and 1.35, so alpha stays between 0.05 and 0.85.
        var light = Mathf.Clamp(1f + SlopeLight * (across + along), FogDim, 1.35f);
        // The alpha carries the light for the textured shader, which adds the 0.5 back.
        return new Color(color.R * light, color.G * light, color.B * light, light - 0.5f);

        // A neighbour's altitude, or the tile's own past the map's edge.
        int AltitudeAt(int dx, int dy)
        {
            // Off-map neighbours count as level with the tile, so edge tiles get no false slope
            // toward the border.
            var next = tile + new HexCoord(dx, dy);
            return map.Contains(next) ? map.Altitude(next) : map.Altitude(tile);
        }
    }

    /// <summary>
    /// Turns the shared palette's r, g, b into an opaque Godot colour.
    /// </summary>
    static Color TerrainColor(Terrain terrain)
    {
        var (r, g, b) = Palette.Terrain(terrain);
        return new Color(r, g, b);
    }
}
