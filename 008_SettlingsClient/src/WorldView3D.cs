/*
 * Shows the game world in 3D as an IGameView: a Godot node that builds its camera, sun,
 * environment, terrain, drawing batches and figure crowds once in _Ready. Every other method
 * depends on that setup, because they use _camera, _crowd, _props and _herds. PlaceCamera clamps
 * the orbit camera to the map, keeps the eye above the ground, and sets the clip and shadow
 * distances from the orbit distance. The picking methods cast the camera's ray through a screen
 * point against the ground (Ground3D.Pick) or the buildings. DrawCrowd and DrawParade lay out
 * figures, goods and beasts around the start tile.
 */
using System;
using System.Collections.Generic;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client;

/// <summary>The game as it looks in 3D: a camera, a sun and a <see cref="Terrain3D"/>, seen through the
/// same <see cref="IGameView"/> as any other view.</summary>
public partial class WorldView3D : Node3D, IGameView
{
    private const float PanSpeed = 900.0f;

    /// <summary>A marker is drawn in its own colour, never lit.</summary>
    private const string MarkShaderCode =
        "shader_type spatial;\n" +
        "render_mode unshaded, blend_mix, depth_draw_never, cull_back;\n" +
        "\n" +
        "void fragment() {\n" +
        "    ALBEDO = COLOR.rgb;\n" +
        "    ALPHA = COLOR.a;\n" +
        "}";

    /// <summary>
    /// Because depth_test_inverted is set, this shader draws only the fragments that lie behind
    /// what is already in the depth buffer. It draws them flat in their colour at a fixed alpha of
    /// 0.4. _Ready hands it to _figures.Again.
    /// </summary>
    private const string HiddenShaderCode =
        "shader_type spatial;\n" +
        "render_mode unshaded, blend_mix, depth_draw_never, depth_test_inverted, cull_back;\n" +
        "\n" +
        "void fragment() {\n" +
        "    ALBEDO = COLOR.rgb;\n" +
        "    ALPHA = 0.4;\n" +
        "}";

    /// <summary>Translucent, so the ground shows through, and rough and without highlight.</summary>
    private const string FadeShaderCode =
        "shader_type spatial;\n" +
        "render_mode blend_mix, cull_back;\n" +
        "\n" +
        "void fragment() {\n" +
        "    ALBEDO = COLOR.rgb;\n" +
        "    ALPHA = COLOR.a;\n" +
        "    ROUGHNESS = 1.0;\n" +
        "    SPECULAR = 0.0;\n" +
        "}";

    /// <summary>
    /// Drawn with FadeShaderCode, so its boxes are lit but translucent.
    /// </summary>
    private Boxes3D _fallen;

    private long _fellingKey;

    private Terrain3D _terrain;
    private Camera3D _camera;
    private DirectionalLight3D _sun;
    private Boxes3D _standing;
    private Boxes3D _signs;
    private Boxes3D _buildings;
    private Boxes3D _figures;
    private Shapes3D _buildingShapes;
    private Shapes3D _props;
    private Boxes3D _marks;
    private Boxes3D _dots;
    /// <summary>
    /// The fill and the outline of the drag-selection rectangle. Both start hidden and ignore the
    /// mouse.
    /// </summary>
    private Godot.ColorRect _boxFill;
    private ReferenceRect _boxEdge;
    /// <summary>
    /// PlaceCamera treats a Distance of zero or less as "not placed yet" and then builds the orbit
    /// from the start values.
    /// </summary>
    private OrbitCamera _orbit;
    private float _circled;

    /// <summary>
    /// Applied once, in PlaceCamera's first call.
    /// </summary>
    private readonly float _startZoom;

    /// <summary>
    /// In degrees. Null keeps the orbit's own default angle.
    /// </summary>
    private readonly float? _startYaw;
    private readonly float? _startPitch;

    /// <summary>
    /// Becomes the sun's ShadowEnabled in _Ready.
    /// </summary>
    private readonly bool _shadows;
    private ClientWorld _world;

    private HexMap _boundsOf;
    private Rect2 _staticArea;
    private long _outOfSight;

    public const float LargeScatterFrom = 0.8f, SmallScatterFrom = 1.5f, ScatterGrows = 0.4f;
    private const int MostScatter = 90000;

    private Scatter3D _scatter;

    private Sky3D _sky;

    private float _bushGrown;

    private Flora _flora;

    /// <summary>
    /// The height passed to _crowd.Add for every figure in the crowd and the parade.
    /// </summary>
    private const float ModelHeight = 15.8f;

    /// <summary>
    /// Loaded in _Ready. Setting it to null skips the figures, every beast herd and the
    /// FigureSeconds assignment.
    /// </summary>
    public string FigureModel { get; init; } = "res://art/figure";

    private FigureCrowd _crowd;

    public HexCoord? FigureParade { get; init; }

    /// <summary>
    /// How many figures DrawCrowd lays out in a square grid around the start tile.
    /// </summary>
    public int FigureCrowdSize { get; init; }

    /// <summary>
    /// Each beast is looked for at "{BeastArt}/{beast}" as an optional load.
    /// </summary>
    public const string BeastArt = "res://art/beasts";

    /// <summary>
    /// Holds only the beasts whose art loaded. DrawParade skips the others.
    /// </summary>
    private readonly Dictionary<Beast, FigureCrowd> _herds = new();

    private bool _detailed;

    private bool _toolInHand;

    private float _guardSeconds;

    private Vector3? _shoulder;

    private const float BitsTicks = 24.0f;

    private HexCoord? _watched;

    private bool _watchSaid;

    private const string SawmillModel = "res://art/buildings/goth-sawmill.glb";
    private const float SawmillScale = 100f;
    private const float SawmillWall = 0.458f;
    private const float SawmillDoor = 0.196f;
    private const float SawmillGround = 0.334f;
    private const float SawmillStep = 6f;
    private PackedScene _sawmill;
    private bool _sawmillLooked;

    private const string ModelShader =
        "shader_type spatial;\n" +
        "render_mode cull_back;\n" +
        "\n" +
        "uniform sampler2D paint : filter_linear_mipmap, repeat_disable; // no colour conversion, as the other layers\n" +
        "uniform sampler2D relief : hint_normal, filter_linear_mipmap, repeat_disable;\n" +
        "uniform float relief_depth = 1.0;\n" +
        "uniform float ground = -0.334;   // the model's own ground and height, in its units\n" +
        "uniform float tall = 0.668;\n" +
        "varying float height;\n" +
        "\n" +
        "void vertex() {\n" +
        "    height = (VERTEX.y - ground) / tall;\n" +
        "}\n" +
        "\n" +
        "void fragment() {\n" +
        "    vec3 shown = texture(paint, UV).rgb;\n" +
        "    // A little more colour and depth than the bake left: its darks deepened, its lights kept.\n" +
        "    float light = dot(shown, vec3(0.3, 0.6, 0.1));\n" +
        "    // The bake is dark in its middle tones beside the ground's paint: they are lifted (a curve, so the lights don't burn out).\n" +
        "    shown = pow(mix(vec3(light), shown, 1.12), vec3(0.62)) * 1.05;\n" +
        "    shown *= mix(0.88, 1.03, smoothstep(0.0, 0.4, height)); // grounded: darker at the foot\n" +
        "    // Its walls face away from the sun as often as not, and painted stone in plain shade goes to mud:\n" +
        "    // a part of the paint glows of itself, so the shaded sides keep their colour.\n" +
        "    ALBEDO = shown * 0.78;\n" +
        "    EMISSION = shown * 0.42;\n" +
        "    NORMAL_MAP = texture(relief, UV).rgb;\n" +
        "    NORMAL_MAP_DEPTH = relief_depth;\n" +
        "    ROUGHNESS = 1.0;\n" +
        "    SPECULAR = 0.0;\n" +
        "}";

    private const float CartTicks = 44.8f;

    public int RouteOf { get; set; } = -1;

    public HexCoord? HoverFront { get; set; }

    public (BuildingType, Faction, int)? HoverBuilding { get; set; }

    public HexCoord? Hovered { get; set; }

    public IReadOnlyList<HexCoord> HoverFootprint { get; set; } = Array.Empty<HexCoord>();

    public Color HoverColor { get; set; } = new(1f, 1f, 1f, 0.35f);

    public PlacementMap Placement { get; set; }

    public Good? Highlight { get; set; }

    public (HexCoord, int)? WorkArea { get; set; }

    public bool ShowFishWaters { get; set; }

    public UnitSelection Selection { get; init; }

    public float? GroundRelief { get; init; }

    /// <summary>
    /// Write-only. Null hides the rectangle, and a value shows it and moves it.
    /// </summary>
    public Rect2? SelectionBox
    {
        set
        {
            _boxFill.Visible = _boxEdge.Visible = value.HasValue;
            if (value is { } box)
            {
                // Abs turns a negative size from a drag up or left into a positive one. For
                // example, position (100,100) with size (-40,-20) becomes position (60,80) with
                // size (40,20).
                box = box.Abs();
                _boxFill.Position = box.Position;
                _boxFill.Size = box.Size;
                _boxEdge.Position = box.Position;
                _boxEdge.Size = box.Size;
            }
        }
    }

    public bool TexturedGround { get; init; } = true;

    public float GroundDetail { get; init; } = 0.5f;

    public double[] Timings { get; } = new double[5];

    public string FloraArt { get; init; } = "res://art/flora";

    public bool Scatter { get; init; } = true;

    public bool Weather { get; init; } = true;

    private int _scatterStep = -1, _scatterTerrain = -1, _scatterBuildings = -1, _scatterGround = -1;
    private int _scatterAgain = int.MaxValue;

    private readonly Dictionary<int, HexCoord> _shooting = new();
    private readonly Dictionary<int, Vector3> _shotFrom = new();

    public bool BuildingModels { get; init; } = true;

    private readonly List<Block> _blocks = new();

    private readonly List<Vector4> _yards = new();

    private readonly Dictionary<int, (Vector2, float)> _builderAt = new();

    private readonly Dictionary<int, (int Output, float Arrived)> _carts = new();

    private readonly Dictionary<HexCoord, Felling> _felling = new();

    private readonly List<Felling> _wasFelling = new();
    private readonly List<(Vector3 From, Vector3 Heading, float Arrived, float Pinned)> _bits = new();

    private readonly Dictionary<int, Node3D> _models = new();

    private readonly HashSet<int> _modelsUsed = new();
    private int _treesVersion = -1;
    private int _buildingsVersion = -1;
    private int _sightVersion = -1;
    private int _altitudeVersion = -1;
    private int _markersVersion = -1;
    private int _territoryVersion = -1;
    private int _dotsVersion = -1;
    private int _fishTerrainVersion = -1;
    private int _nextTreeMatures = int.MaxValue;
    private readonly List<(HexCoord At, int Radius)> _fishWaters = new();

    private readonly List<(int Tick, SettlerKind Who)> _occupants = new();

    private readonly List<(int Side, int Crew)> _posted = new();

    private readonly Dictionary<int, List<ClientSettler>> _inside = new();
    public int SettlersDrawn { get; private set; }

    /// <summary>
    /// Derived from the orbit distance and the visible screen height.
    /// </summary>
    public float Zoom => _orbit.Zoom(ScreenSize.Y);

    private Vector2 ScreenSize => GetViewport().GetVisibleRect().Size;

    /// <summary>
    /// Set in _Ready to the crowd sheet's Seconds, or to null if the crowd failed to load. It is
    /// left untouched when FigureModel is null.
    /// </summary>
    public static Func<string, float> FigureSeconds { get; private set; }

    /// <summary>
    /// Only stores the start values. The scene is built in _Ready and the camera in PlaceCamera.
    /// </summary>
    public WorldView3D(float zoom, float? yaw = null, float? pitch = null, bool shadows = true)
    {
        _startZoom = zoom;
        _startYaw = yaw;
        _startPitch = pitch;
        _shadows = shadows;
    }

    private WorldView3D() : this(1f)
    {
    }

    /// <summary>
    /// Lays FigureCrowdSize figures on a square grid centred on the start tile, half a tile apart.
    /// The side is ceil(sqrt(size)). For size 10 the side is 4: figure 0 sits at row -2, column -2,
    /// and figure 9 at row 0, column -1. Each figure gets a turn of i*0.7 and an animation phase
    /// offset of i*0.21, so neighbours do not move in step. Player colours cycle over eight, and
    /// peoples over three.
    /// </summary>
    private void DrawCrowd(ClientWorld world, float renderTick)
    {
        if (_crowd == null)
        {
            return;
        }
        int side = (int)MathF.Ceiling(MathF.Sqrt(FigureCrowdSize));
        HexCoord start = world.StartTile;
        for (int i = 0; i < FigureCrowdSize; i++)
        {
            int row = i / side - side / 2, column = i % side - side / 2;
            Vector3 at = V(Ground3D.At(start, world.Map)) + new Vector3(column * HexLayout.TileWidth * 0.5f, 0f, row * Ground3D.RowDepth * 0.5f);
            var (animation, tool, kind) = Parade[i % Parade.Length];
            Transform3D hand = _crowd.Add(at, i * 0.7f, ModelHeight, animation, renderTick / 14f + i * 0.21f,
                WorldView.PlayerColor(i % 8), tool == FigureTool.Bow, _crowd.Sheet.Look(Peoples[i % 3], kind, i), 0f);
            // The tool is placed from the hand transform that Add returns.
            DrawTool(tool, hand, 1f);
        }
    }

    /// <summary>
    /// Shows every Parade entry for each people, eight to a row, with each people two rows further
    /// on. For example, i=9 and people=1 give the offset (1+1+2, (1+2)*2) = (4, 6) from the start
    /// tile plus from. Tiles that fall off the map are skipped.
    /// </summary>
    private void DrawParade(ClientWorld world, HexCoord from, float renderTick)
    {
        if (_crowd == null)
        {
            return;
        }
        for (int people = 0; people < Peoples.Length; people++)
        {
            for (int i = 0; i < Parade.Length; i++)
            {
                HexCoord tile = world.StartTile + from + new HexCoord(i % 8 + i / 8 + people * 2, (i / 8 + people * 2) * 2);
                if (!world.Map.Contains(tile))
                {
                    continue;
                }
                var (animation, tool, kind) = Parade[i];
                Transform3D hand = _crowd.Add(V(Ground3D.At(tile, world.Map)), 0f, ModelHeight, animation, renderTick / 14f + i * 0.21f,
                    WorldView.PlayerColor(people), tool == FigureTool.Bow, _crowd.Sheet.Look(Peoples[people], kind, i + people), 0f);
                DrawTool(tool, hand, 1f);
                if (animation == "carry")
                {
                    // Carriers show a good picked by people: logs for the first, planks for the
                    // second, grain for the rest.
                    Good carried = people switch
                    {
                        0 => Good.Log,
                        1 => Good.Plank,
                        _ => Good.Grain,
                    };
                    Shouldered(carried, Basis.Identity, hand.Origin, 1f);
                }
            }
        }
        // One of each good. A good is drawn only if its own tile lies on the map, but its position
        // is measured from the tile two columns before the parade origin: six to a row, 13 units
        // apart. Good 7, for example, lands 13 units back in X and 13 units on in Z.
        for (int good = 0; good < Goods.Count; good++)
        {
            HexCoord tile = world.StartTile + from + new HexCoord(-3 + good % 2 + good / 2 / 6, good / 2 % 6 * 2);
            if (world.Map.Contains(tile))
            {
                _props.AddGood((Good)good, Basis.Identity,
                    V(Ground3D.At(world.StartTile + from + new HexCoord(-2, 0), world.Map)) + new Vector3(-(good % 6) * 13f, 0f, good / 6 * 13f),
                    10f, null);
            }
        }
        string[] animations = ["walk", "idle", "graze", "die"];
        int index = 0;
        foreach (Beast beast in Enum.GetValues<Beast>())
        {
            foreach (string animation in animations)
            {
                // index++ is read before the increment and index % 2 after it, so pairs share a
                // column and alternate rows. The first placement gets column 0 and row +2, and the
                // second gets column 0 and row +0.
                HexCoord tile = world.StartTile + from + new HexCoord(index++ / 2 + Peoples.Length * 2 + 1, Peoples.Length * 4 + index % 2 * 2);
                if (world.Map.Contains(tile) && _herds.TryGetValue(beast, out FigureCrowd herd))
                {
                    BeastModel model = BeastRules.Of(beast).Model;
                    herd.Add(V(Ground3D.At(tile, world.Map)), 0.5f, BeastHeight(herd, model), animation, renderTick / 14f % 6f,
                        new Color(model.Color.Item1, model.Color.Item2, model.Color.Item3, 1f), false, 0, 0f);
                }
            }
        }
    }

    /// <summary>A good carried on the shoulder: a long one slanted over it, any other held across.</summary>
    private void Shouldered(Good good, Basis facing, Vector3 hand, float tall)
    {
        // Long goods and tools are slanted over the shoulder.
        if (GoodStacks.IsLong(good) || Goods.IsTool(good))
        {
            // along and up are unit vectors at right angles, since (-0.82·0.57 + 0.57·0.82) is
            // zero. The good's third axis is their cross product. The slant is about 35 degrees
            // above horizontal.
            Vector3 along = (-facing.Z * 0.82f + Vector3.Up * 0.57f).Normalized();
            Vector3 up = (facing.Z * 0.57f + Vector3.Up * 0.82f).Normalized();
            float size = 8f * tall;
            // Pushed 0.4 of its size along the slant and 0.1 down from the hand.
            _props.AddGood(good, new Basis(along, up, along.Cross(up)), hand + along * (0.4f * size) - up * (0.1f * size), size, null);
            return;
        }
        // Other goods are turned a quarter turn about up, raised 0.6·tall and moved along
        // -facing.Z. Their size stays 4.25 whatever tall is.
        _props.AddGood(good, facing * new Basis(Vector3.Up, Mathf.Pi / 2), hand + Up(0.6f * tall) - facing.Z * (0.8f * tall), 4.25f, null);
    }

    /// <inheritdoc />
    public override void _Ready()
    {
        // The relief is set only when GroundRelief was given. Otherwise Terrain3D keeps its own.
        _terrain = GroundRelief is { } relief
            ? new Terrain3D { Textured = TexturedGround, Relief = relief, Detail = GroundDetail }
            : new Terrain3D { Textured = TexturedGround, Detail = GroundDetail };
        AddChild(_terrain);
        // Near and Far here are only initial values. PlaceCamera overwrites them each time it
        // runs.
        _camera = new Camera3D { Fov = 30.0f, Near = 10.0f, Far = 40_000.0f };
        AddChild(_camera);
        _camera.MakeCurrent();

        _sun = new DirectionalLight3D
        {
            LightEnergy = 0.92f,
            ShadowEnabled = _shadows,
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits,
            DirectionalShadowMaxDistance = 3_000.0f,
            ShadowBias = 0.12f,
            ShadowNormalBias = 2.4f,
            ShadowOpacity = 1.0f,
        };
        AddChild(_sun);

        RenderingServer.DirectionalShadowAtlasSetSize(8192, true);

        // The sky gets the same direction vector as the sun, so the two stay in agreement.
        if (Weather) { _sky = new(this, new Vector3(0.72f, -0.8f, 0.46f)); }
        _sun.LookAtFromPosition(Vector3.Zero, new Vector3(0.72f, -0.8f, 0.46f), Vector3.Up);
        AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.08f, 0.09f, 0.1f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.86f, 0.9f, 1.0f),
                AmbientLightEnergy = 0.42f,
                TonemapMode = Godot.Environment.ToneMapper.Linear,
            },
        });

        // Every batch below takes its material from _terrain, so the terrain has to exist first.
        // Only _standing casts shadows.
        _standing = new(this, _terrain.FoggedMaterial, shadows: true, cutoutColor: true);
        if (FloraArt != null)
        {
            _flora = Flora.TryLoad(this, FloraArt);
            if (_flora != null) { _terrain.Flora = _flora.Material; }
        }
        _scatter = new(this);
        // The scatter material is handed to the terrain after _scatter is built.
        _terrain.Scatter = _scatter.Material;
        _signs = new(this, _terrain.BoxMaterial, shadows: false, cutoutColor: false);
        _buildings = new(this, _terrain.BoxMaterial, shadows: false, cutoutColor: true);
        _figures = new(this, _terrain.BoxMaterial, shadows: false, cutoutColor: true);
        // These two are built on _buildings and _figures, so they come after those batches.
        _buildingShapes = new(this, _terrain.BoxMaterial, _buildings);
        _props = new(this, _terrain.BoxMaterial, _figures);
        if (FigureModel != null)
        {
            _crowd = FigureCrowd.TryLoad(this, FigureModel, optional: false);
            FigureSeconds = _crowd != null ? new Func<string, float>(_crowd.Sheet.Seconds) : null;
            foreach (Beast animal in Enum.GetValues<Beast>())
            {
                FigureCrowd herd = FigureCrowd.TryLoad(this, $"{BeastArt}/{animal}", optional: true);
                if (herd != null) { _herds[animal] = herd; }
            }
        }
        _figures.Again(this, new ShaderMaterial { Shader = new Godot.Shader { Code = HiddenShaderCode } });
        // Markers are translucent so the ground shows through, and unlit.
        var mark = new ShaderMaterial { Shader = new Godot.Shader { Code = MarkShaderCode } };
        // _dots and _marks share one material instance.
        _dots = new(this, mark, shadows: false, cutoutColor: false);
        _marks = new(this, mark, shadows: false, cutoutColor: false);
        _fallen = new(this, new ShaderMaterial { Shader = new Godot.Shader { Code = FadeShaderCode } }, shadows: false, cutoutColor: false);
        AddChild(_boxFill = new ColorRect { Color = new Color(1, 1, 1, 0.12f), Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore });
        AddChild(_boxEdge = new ReferenceRect { BorderColor = new Color(1, 1, 1, 0.8f), BorderWidth = 1.0f, EditorOnly = false, Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore });
    }

    /// <summary>
    /// Ground3D works in System.Numerics vectors. V and N convert them to and from Godot's.
    /// </summary>
    private static Vector3 V(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    private static System.Numerics.Vector3 N(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Called with the map whenever the camera has to be placed. On the first call it builds the
    /// orbit from the start zoom, yaw and pitch. Pitch is clamped between 3 and 86 degrees.
    /// </summary>
    private void PlaceCamera(HexMap map)
    {
        if (_orbit.Distance <= 0)
        {
            // First time: zoom and angles from the start values.
            _orbit = new OrbitCamera(_orbit.Target, OrbitCamera.DistanceFor(_startZoom, ScreenSize.Y));
            if (_startYaw is { } yaw) { _orbit.Yaw = Mathf.DegToRad(yaw); }
            if (_startPitch is { } pitch) { _orbit.Pitch = Math.Clamp(Mathf.DegToRad(pitch), 3f * float.Pi / 180f, 0.5f * float.Pi - 4f * float.Pi / 180f); }
        }
        // Hex maps other than Rows reach back to half the map height times the tile width on the
        // left. For Rows maps the left bound is zero.
        float near = map.Shape == MapShape.Rows ? 0f : -map.Height * HexLayout.TileWidth / 2f;
        _orbit.Target.X = Math.Clamp(_orbit.Target.X, near, map.Width * HexLayout.TileWidth);
        _orbit.Target.Z = Math.Clamp(_orbit.Target.Z, 0f, map.Height * Ground3D.RowDepth);
        // The target sits on the ground so that orbiting pivots about the terrain surface.
        _orbit.Target.Y = Ground3D.HeightAt(map, _orbit.Target.X, _orbit.Target.Z);
        // The eye is kept above the ground under it.
        var eye = V(_orbit.Eye);
        const float StraightAhead = 9;
        // The ground is sampled at the eye's position clamped onto the map, so an eye beyond the
        // edge uses the edge height.
        float elevation = Ground3D.HeightAt(map, Math.Clamp(eye.X, near, map.Width * HexLayout.TileWidth), Math.Clamp(eye.Z, 0f, map.Height * Ground3D.RowDepth)) + 5;
        if (eye.Y < elevation) { eye.Y = elevation; }
        // At low pitch the look point is raised by up to 9 units, lerping to 0 at 0.5 rad. A pitch
        // of 0.25 raises it 4.5.
        _camera.LookAtFromPosition(eye, V(_orbit.Target) + Vector3.Up * Mathf.Lerp(StraightAhead, 0.0f, Mathf.Clamp(_orbit.Pitch / 0.5f, 0.0f, 1.0f)), Vector3.Up);
        float scale = Zoom;
        // Shifts the camera left and down along its own axes, by less as zoom grows. At zoom 2 the
        // shift is 66 and 32 units.
        _camera.Position -= _camera.Basis.X * (132f / scale) + _camera.Basis.Y * (64f / scale);
        // The shifted camera is kept above the ground as well.
        var eye2 = _camera.Position;
        // The shift can take the camera under a slope, so the floor is checked again, 4 units up.
        float floor = Ground3D.HeightAt(map, Math.Clamp(eye2.X, near, map.Width * HexLayout.TileWidth), Math.Clamp(eye2.Z, 0f, map.Height * Ground3D.RowDepth)) + 4;
        if (eye2.Y < floor) { _camera.Position = new(eye2.X, floor, eye2.Z); }
        // Near is 3% of the distance, but never below 2 (pitch under 0.4) or 8. A distance of 1000
        // gives 30.
        _camera.Near = Math.Max(_orbit.Pitch < 0.4f ? 2.0f : 8.0f, _orbit.Distance * 0.03f);
        _camera.Far = _orbit.Distance * 8 + 6_000.0f;
        // The shadow reach grows with the distance: 1000 gives 2100.
        _sun.DirectionalShadowMaxDistance = _orbit.Distance * 1.8f + 300;
    }

    private Vector3? GroundUnder(ClientWorld world, Vector2 screen)
    {
        System.Numerics.Vector3 origin = N(_camera.ProjectRayOrigin(screen)),
            normal = N(_camera.ProjectRayNormal(screen));
        // Null when the ray does not meet the ground.
        return Ground3D.Pick(world.Map, origin, normal) is { } hit ? V(hit) : null;
    }

    /// <summary>Where the pointer's ray crosses a plane of the given height, at most eight times the
    /// camera's distance along it.</summary>
    private Vector2 OnPlane(Vector2 screen, float height)
    {
        Vector3 origin = _camera.ProjectRayOrigin(screen), normal = _camera.ProjectRayNormal(screen);
        // Solves origin.Y + t·normal.Y = height only for rays that go down. Other rays, and hits
        // further than eight times the orbit distance, stop at that cap. For example, origin.Y
        // 500, normal.Y -0.5 and height 0 give t = 1000 if the cap allows it.
        float t = normal.Y < -0.0001f ? Math.Min((height - origin.Y) / normal.Y, _orbit.Distance * 8) : _orbit.Distance * 8;
        var hit = origin + normal * t;
        // X as is, and Z divided by DepthScale.
        return new(hit.X, hit.Z / Ground3D.DepthScale);
    }

    /// <summary>
    /// (-1000,-1000) is returned when the pointer is not over the ground.
    /// </summary>
    public HexCoord TileAt(ClientWorld world, Vector2 screen)
        => GroundUnder(world, screen) is { } hit ? Ground3D.TileAt(N(hit)) : new(-1000, -1000);

    /// <summary>Which building, if any, is under the cursor: a ray against the buildings up to where it
    /// meets the ground, else the building covering the tile it meets.</summary>
    public ClientBuilding BuildingAt(ClientWorld world, Vector2 screen)
    {
        System.Numerics.Vector3 origin = N(_camera.ProjectRayOrigin(screen)),
            direction = N(_camera.ProjectRayNormal(screen));
        System.Numerics.Vector3? ground = Ground3D.Pick(world.Map, origin, direction);
        // Building hits are limited to the ground hit distance, so a building behind a hill is not
        // picked.
        float distance = ground is { } hit ? (hit - origin).Length()
            : _orbit.Distance * 8;
        return BuildingBlocks.Pick(world, origin, direction, reach: distance)
            ?? (ground is { } under ? world.BuildingCovering(Ground3D.TileAt(under)) : null);
    }

    /// <summary>
    /// Unlike Placer, this does not check whether the tile is behind the camera.
    /// </summary>
    public Vector2 ScreenOf(ClientWorld world, HexCoord tile)
        => _camera.UnprojectPosition(V(Ground3D.At(tile, world.Map)));

    public Func<ClientSettler, (float, float)?> Placer(ClientWorld world, float renderTick)
        => settler =>
        {
            // Places the point 7 units above the settler. It returns null when that point is
            // behind the camera.
            Vector3 at = V(Ground3D.Of(world, settler, renderTick)) + new Vector3(0f, 7f, 0f);
            if (_camera.IsPositionBehind(at))
            {
                return null;
            }
            Vector2 screen = _camera.UnprojectPosition(at);
            return (screen.X, screen.Y);
        };

    public Rect2 GroundInView(ClientWorld world)
    {
        Vector2 size = ScreenSize;
        // The rectangle starts at the top-left corner's point with zero size. Every screen corner
        // is then cast onto the planes at heights 0 and 214.2, and the rectangle grows to hold all
        // eight points. The capped rays in OnPlane keep corners that look at the sky finite.
        var area = new Rect2(OnPlane(Vector2.Zero, 0f), Vector2.Zero);
        ReadOnlySpan<Vector2> corners = [Vector2.Zero, new Vector2(size.X, 0f), size, new Vector2(0f, size.Y)];
        foreach (Vector2 corner in corners)
        {
            area = area.Expand(OnPlane(corner, 0f)).Expand(OnPlane(corner, 214.2f));
        }
        return area;
    }
}
