using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Grid;

namespace Settlings.Client;

/// <summary>
/// The sky with the sun in it: cloud shadows drifting over the land, sunshafts in the air through
/// gaps in the cloud, and dappled light and beams among trees.
///
/// Drawn after the world as a quad that covers the whole screen, reading the world's depth: where
/// that is the far plane there is nothing to shade; elsewhere a cloud is a shadow, and where there
/// are trees the light through their gaps shows too. Where the trees stand comes from a texture,
/// one texel per hex, rebuilt whenever the world's trees change.
/// </summary>
public sealed class Sky3D
{
    private readonly MeshInstance3D _quad;
    private ImageTexture _woods;
    private Image _image;
    private HexMap _map;

    private readonly ShaderMaterial _material = new()
    {
        Shader = new Shader
        {
            Code = ShaderCode,
        },
    };
    /// <summary>
    /// Starts at -1 so that the first Sync always builds the texture.
    /// </summary>
    private int _treesVersion = -1;

    public Sky3D(Node parent, Vector3 sunWay)
    {
        // A high render priority sorts this quad after other transparent materials, so it shades
        // what they drew too.
        _material.RenderPriority = 100;
        // The shader divides by the y of this vector, so it must not be level with the ground.
        _material.SetShaderParameter("sun_way", sunWay.Normalized()); // the way the light travels

        _quad = new MeshInstance3D
        {
            Mesh = new QuadMesh
            {
                Size = new Vector2(2f, 2f),
            },
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 1e9f, // the quad is placed over the screen by the shader; the camera must not cull it
        };

        parent.AddChild(_quad);
    }

    public void Sync(ClientWorld world) // the trees of the world, one texel per hex
    {
        var map = world.Map;
        // Nothing to redo while both the map and the trees version are unchanged.
        if (map == _map && world.TreesVersion == _treesVersion)
            return;
        // A new map needs an image of its own size; dropping the texture makes it be created
        // afresh below, as a texture cannot change size through Update.
        if (map != _map || _image == null)
        {
            _map = map;
            _image = Image.CreateEmpty(map.Width, map.Height, false, Image.Format.R8);
            _woods = null;
        }
        _treesVersion = world.TreesVersion;
        // Cleared every time, so hexes whose trees are gone read as 0 rather than keeping an old
        // 255.
        var gathered = new byte[map.Width * map.Height]; // fresh each time
        // Places outside the map are skipped; otherwise the index could fall outside the array or
        // land on the wrong row.
        foreach (var place in world.Trees.Keys)
            if (map.Contains(place))
                gathered[place.Y * map.Width + map.ColumnOf(place)] = 255;
        _image.SetData(map.Width, map.Height, false, Image.Format.R8, gathered);
        if (_woods == null)
        {
            // Only the first build, or the first after a map change, creates the texture and sets
            // the uniforms; after that Update keeps the same texture, so the material needs no new
            // binding.
            _woods = ImageTexture.CreateFromImage(image: _image);
            _material.SetShaderParameter("woods", _woods);
            // The world extent the texture spans, which the shader divides by: a 40 by 30 map
            // covers 800 by about 519.6 world units.
            _material.SetShaderParameter("woods_size", new Vector2(x: map.Width * HexLayout.TileWidth, y: map.Height * Ground3D.RowDepth));
        }
        else
            _woods.Update(_image);
    }

    /// <summary>
    /// Draws after the world with depth test off; the shader finds each pixel's world point from
    /// the depth texture, so the quad's own depth never matters.
    /// </summary>
    private const string ShaderCode = @"shader_type spatial;
render_mode unshaded, blend_premul_alpha, depth_test_disabled, depth_draw_never, cull_disabled, fog_disabled;

uniform sampler2D depth_texture : hint_depth_texture, filter_nearest, repeat_disable;
uniform sampler2D woods : filter_linear, repeat_disable;
uniform vec2 woods_size = vec2(1.0); // the world's width (x) and depth (z) the woods texture covers
uniform vec3 sun_way = vec3(0.6, -0.67, 0.38); // the way the sun's light travels
uniform float shade = 0.32;   // how dark a cloud's shadow is
uniform float rays = 0.11;    // how bright the shafts in open air are
uniform float beams = 0.22;   // and those among trees
uniform float span = 900.0;   // how far across a cloud is, in world units
uniform vec2 wind = vec2(14.0, 5.0); // world units a second

float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }

float noise(vec2 p) {
    vec2 i = floor(p), f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), f.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), f.x), f.y);
}

// Where the sun's ray through a point meets the level of the sea: two points on one ray share it.
vec2 along_sun(vec3 p) { return p.xz - sun_way.xz * (p.y / sun_way.y); }

// How much cloud stands over a point (0 clear sky, 1 full shadow): soft-edged patches, drifting.
float cloud(vec3 p) {
    vec2 q = (along_sun(p) + wind * TIME) / span;
    float n = noise(q) * 0.55 + noise(q * 2.3 + 11.0) * 0.3 + noise(q * 5.1 + 3.7) * 0.15;
    return smoothstep(0.55, 0.70, n); // about a third of the sky
}

float wooded(vec3 p) {
    vec2 uv = p.xz / woods_size;
    if (uv.x < 0.0 || uv.y < 0.0 || uv.x > 1.0 || uv.y > 1.0)
        return 0.0;
    vec2 o = 1.6 / vec2(textureSize(woods, 0));
    return (texture(woods, uv).r * 2.0 + texture(woods, uv + vec2(o.x, 0.0)).r + texture(woods, uv - vec2(o.x, 0.0)).r
        + texture(woods, uv + vec2(0.0, o.y)).r + texture(woods, uv - vec2(0.0, o.y)).r) / 6.0;
}

// Gaps in the leaves: thin bright patches that are the same all along a ray of the sun, so in the air they are beams.
float gaps(vec3 p) {
    vec2 q = along_sun(p) + wind * TIME * 0.05;
    float n = noise(q / 7.0) * 0.6 + noise(q / 2.6 + 5.0) * 0.4;
    return smoothstep(0.62, 0.80, n);
}

void vertex() {
    POSITION = vec4(VERTEX.xy, 1.0, 1.0);
}

void fragment() {
    float depth = texture(depth_texture, SCREEN_UV).x;
    vec4 clip = vec4(SCREEN_UV * 2.0 - 1.0, depth, 1.0);
    vec4 view = INV_PROJECTION_MATRIX * clip;
    vec3 at = (INV_VIEW_MATRIX * vec4(view.xyz / view.w, 1.0)).xyz;
    vec3 eye = CAMERA_POSITION_WORLD;
    vec3 sight = at - eye;
    float far = length(sight);
    if (depth >= 0.99999 || far > 30000.0) { // the sky: nothing to shade
        ALBEDO = vec3(0.0);
        ALPHA = 0.0;
    } else {
        float shadow = cloud(at) * shade;
        float trees = wooded(at);
        // Dappled light under trees: spots of sun where the leaves part (not under a cloud).
        float dapple = trees * gaps(at) * (1.0 - cloud(at));
        // The line of sight, walked from the eye: the air the sun reaches glows a little.
        const int STEPS = 12;
        float jitter = hash(SCREEN_UV * VIEWPORT_SIZE + fract(TIME));
        float lit = 0.0, beam = 0.0;
        for (int i = 0; i < STEPS; i++) {
            vec3 s = eye + sight * ((float(i) + jitter) / float(STEPS));
            float open = 1.0 - cloud(s);
            lit += open;
            // Among trees, and under their crowns: beams through the gaps.
            float under = wooded(s) * (1.0 - smoothstep(18.0, 46.0, s.y - at.y));
            beam += under * gaps(s) * open;
        }
        lit /= float(STEPS);
        beam /= float(STEPS);
        // Only the difference from an even haze shows: shafts, not fog.
        float shaft = max(lit * lit - 0.45, 0.0) * rays * smoothstep(300.0, 2500.0, far);
        vec3 warm = vec3(1.0, 0.93, 0.72);
        ALBEDO = warm * (shaft + beam * beams * 3.0 + dapple * 0.12);
        ALPHA = shadow;
    }
}";
}
