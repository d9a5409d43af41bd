/*
 * Draws one ClientWorld in 2D each time Render is called. The ground goes to a TerrainMesh, which
 * is synced on every call. Trees, rocks, crops, deposit markers, border dots and buildings are
 * rebuilt by DrawStanding only when the view leaves a cached area around it, when a world version
 * or the shown-buildings sum changes, or when a tracked growth tick arrives. Settlers, rings and
 * ground marks are rebuilt on every call. Standing and moving things go into DepthBands layers,
 * with the band depth set to each item's y before it is added; hover, placement, highlight, route
 * and work-area state is set from outside and read during Render.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Resource = Settlings.Shared.Game.Resource;

namespace Settlings.Client;

/// <summary>
/// The world seen from above in 2D, under <see cref="FlatView"/>'s camera: the ground as one
/// <see cref="TerrainMesh"/>, what stands on it in <see cref="DepthBands"/> so the nearer draws over
/// the farther, and the marks flat on the ground. Buildings have no art here: each is a block in its
/// kind's colour under a roof in its owner's.
/// </summary>
public partial class WorldView : Node2D
{
    /// <summary>
    /// Placement dot colours: flat ground, ground needing some digging, and any other ground.
    /// </summary>
    static readonly Color LevelDot = new(0.35f, 0.95f, 0.35f, 0.9f);
    static readonly Color DigDot = new(1.0f, 0.82f, 0.20f, 0.9f);
    static readonly Color SteepDot = new(0.95f, 0.25f, 0.20f, 0.9f);
    static readonly Color OverlayColor = new(1.0f, 0.95f, 0.20f, 0.6f);
    static readonly Color WorkAreaColor = new(1f, 1f, 1f, 0.5f);
    static readonly Color FishReachColor = new(0.30f, 0.75f, 1.0f, 0.4f);
    static readonly Color RouteColor = new(1f, 1f, 1f, 0.3f);
    static readonly Color SelectedColor = new(1f, 0.92f, 0.25f, 0.95f);
    static readonly Color BeastColor = new(0.6f, 0.42f, 0.25f);

    /// <summary>
    /// Read only for the selection ring; without it, no settler counts as selected.
    /// </summary>
    public UnitSelection? Selection { get; init; }

    /// <summary>Rendered art for carriers; without it they are drawn from the settler atlas.</summary>
    public RenderedSprites? CarrierArt { get; init; }

    public bool TexturedGround { get; init; } = true;

    /// <summary>
    /// The single hovered tile is marked only when there is no non-empty footprint.
    /// </summary>
    public HexCoord? Hovered { get; set; }
    public IReadOnlyList<HexCoord>? HoverFootprint { get; set; }
    public Color HoverColor { get; set; } = new(1f, 1f, 1f, 0.35f);
    public PlacementMap? Placement { get; set; }
    /// <summary>
    /// A good whose carriers get a ring and whose consuming buildings of this player get a mark.
    /// </summary>
    public Good? Highlight { get; set; }

    /// <summary>The settler whose walk is marked on the ground; -1 for none.</summary>
    public int RouteOf { get; set; } = -1;

    /// <summary>
    /// A centre and a radius; the tiles at exactly that distance from the centre are marked.
    /// </summary>
    public (HexCoord, int)? WorkArea { get; set; }
    public bool ShowFishWaters { get; set; }

    /// <summary>The rubber band, in world pixels.</summary>
    public Rect2? SelectionBox
    {
        set
        {
            // Abs turns a rectangle dragged up or left, which has a negative size, into one with a
            // positive size; null hides both rectangles.
            _boxFill.Visible = _boxEdge.Visible = value.HasValue;
            if (value is { } box)
            {
                box = box.Abs();
                _boxFill.Position = _boxEdge.Position = box.Position;
                _boxFill.Size = _boxEdge.Size = box.Size;
            }
        }
    }

    /// <summary>
    /// Settlers inside the margin-grown view during the last DrawSettlers.
    /// </summary>
    public int SettlersDrawn { get; private set; }

    /// <summary>Milliseconds of the last render: the ground, the standing things, the moving things and marks.</summary>
    public double[] Timings { get; } = new double[3];

    private TerrainMesh _ground = null!;
    private DepthBands _bands = null!;
    private DepthLayer _trunks = null!, _crowns = null!, _rocks = null!, _stakes = null!, _deposits = null!;
    private DepthLayer _houses = null!, _roofs = null!, _figures = null!;
    private DepthLayer? _carriers;
    private Instances _fields = null!, _borders = null!, _marks = null!, _dots = null!, _rings = null!;
    private ColorRect _boxFill = null!;
    private ReferenceRect _boxEdge = null!;

    private ClientWorld? _world;
    private Rect2 _staticArea;
    /// <summary>
    /// The versions and the shown-buildings sum that the standing layers were last built from.
    /// </summary>
    private (int, int, int, int, int, int, long) _versions;
    /// <summary>
    /// The earliest future tick at which a tree in the static area grows or a crop ripens; MaxValue
    /// when there is none.
    /// </summary>
    private int _nextGrowth = int.MaxValue;

    public override void _Ready()
    {
        // Z indices stack the ground (-3), fields and borders (-2), marks and dots (-1), the depth
        // bands (0) and the selection box (4090).
        _ground = new TerrainMesh { Textured = TexturedGround, ZIndex = -3 };
        AddChild(_ground);
        var hex = Instances.Polygon(11.55f, 6, 30f, 0.924f);
        _fields = new Instances(this, hex, -2);
        _borders = new Instances(this, Instances.Polygon(2.5f, 6), -2);
        _marks = new Instances(this, hex, -1);
        _dots = new Instances(this, Instances.Polygon(3f, 8), -1);
        _rings = new Instances(this, Instances.Ring(7f, 1.5f, 16, 0.5f), -1);

        // Layers made first draw under later ones in the same band.
        var fogged = _ground.StandingMaterial;
        // Standing layers share the ground's fogged material and take custom data, which the last
        // argument of each Add fills with the tile's FogUv.
        _bands = new DepthBands(this, 0);
        _trunks = _bands.Layer(Instances.Quad(new Vector2(2.5f, 7f), new Vector2(0.5f, 1f)), material: fogged, customData: true);
        _crowns = _bands.Layer(Instances.Polygon(7f, 10), material: fogged, customData: true);
        _rocks = _bands.Layer(Instances.Polygon(8f, 7, 10f, 0.7f), material: fogged, customData: true);
        _stakes = _bands.Layer(Instances.Quad(new Vector2(1.5f, 8f), new Vector2(0.5f, 1f)), material: fogged, customData: true);
        _deposits = _bands.Layer(Instances.Polygon(2.5f, 8), material: fogged, customData: true);
        _houses = _bands.Layer(Instances.Quad(new Vector2(16f, 12f), new Vector2(0.5f, 1f)), material: fogged, customData: true);
        _roofs = _bands.Layer(Instances.Polygon(11f, 3, -90f, 0.6f), material: fogged, customData: true);
        // Settlers use their own atlas and material; their custom data carries the frame and
        // facing from SettlerSprites.Custom instead of a sight spot.
        _figures = _bands.Layer(Instances.Quad(SettlerSprites.Size, new Vector2(0.5f, 1f)), SettlerSprites.CreateAtlas(), SettlerSprites.CreateMaterial(), true);
        // Carriers get a layer of their own only when CarrierArt is given; otherwise they are
        // drawn in _figures.
        if (CarrierArt is { } art)
        {
            _carriers = _bands.Layer(art.Quad(14f), art.Atlas, art.Material, true);
        }

        // The high ZIndex keeps the rubber band over the world, and ignoring the mouse lets clicks
        // pass through it.
        AddChild(_boxFill = new ColorRect { Color = new Color(1, 1, 1, 0.12f), Visible = false, ZIndex = 4090, MouseFilter = Control.MouseFilterEnum.Ignore });
        AddChild(_boxEdge = new ReferenceRect { BorderColor = new Color(1, 1, 1, 0.8f), BorderWidth = 1.0f, EditorOnly = false, Visible = false, ZIndex = 4090, MouseFilter = Control.MouseFilterEnum.Ignore });
    }

    /// <summary>Draws the world over the visible rectangle, in world pixels.</summary>
    public void Render(ClientWorld world, float renderTick, Rect2 visible)
    {
        // A different world object drops the ground's versions and the static area, so both are
        // redrawn.
        if (!ReferenceEquals(world, _world))
        {
            _world = world;
            _ground.Reset();
            // A default Rect2 has no size, so it encloses no screen and forces DrawStanding.
            _staticArea = default;
        }
        long t0 = Stopwatch.GetTimestamp();
        _ground.Sync(world);
        long t1 = Stopwatch.GetTimestamp();

        // What stands still is drawn for an area half a screen larger than the view each way, and
        // again only once the view leaves it or the world changes.
        var screen = visible.Grow(40f);
        // Sight moves often; of it only which buildings show, and which as remembered, counts.
        long shown = 0;
        // The sum does not depend on iteration order, and a remembered look adds 1, so a building
        // passing from seen to remembered changes it.
        foreach (var building in world.Buildings.Values)
        {
            if (world.Shows(building))
            {
                shown += building.Id * 0x9E3779B1L + (world.LooksRemembered(building) ? 1 : 0);
            }
        }
        var versions = (world.TreesVersion, world.BuildingsVersion, world.MarkersVersion, world.TerritoryVersion, world.GroundVersion, world.VisibilityVersion, shown);
        // Any one of three triggers rebuilds: the view leaving the area, a changed version or sum,
        // or reaching the next growth tick.
        if (!_staticArea.Encloses(screen) || versions != _versions || world.Tick >= _nextGrowth)
        {
            _versions = versions;
            // An 800 × 600 view grows to 880 × 680 and then by 440 each way to 1760 × 1560;
            // panning redraws only once the grown view reaches outside that area.
            _staticArea = screen.Grow(Mathf.Max(screen.Size.X, screen.Size.Y) / 2f);
            // The bands are given the static area's vertical span before anything is drawn into
            // them.
            _bands.Frame(_staticArea.Position.Y, _staticArea.Size.Y, 4f);
            DrawStanding(world);
        }
        long t2 = Stopwatch.GetTimestamp();

        // Moving things are culled to the 40-pixel-grown view, not to the static area, and are
        // redrawn on every call.
        DrawSettlers(world, renderTick, screen);
        DrawMarks(world);
        long t3 = Stopwatch.GetTimestamp();

        // Ground sync, standing things, then settlers and marks together, each in milliseconds.
        Timings[0] = Stopwatch.GetElapsedTime(t0, t1).TotalMilliseconds;
        Timings[1] = Stopwatch.GetElapsedTime(t1, t2).TotalMilliseconds;
        Timings[2] = Stopwatch.GetElapsedTime(t2, t3).TotalMilliseconds;
    }

    /// <summary>
    /// The tile's lifted position in world pixels; all culling and drawing here use it.
    /// </summary>
    private Vector2 At(HexMap map, HexCoord tile) => ToVector(HexLayout.Lifted(tile, map));

    /// <summary>Trees, rocks, crops, deposit stakes, borders and buildings in the static area.</summary>
    private void DrawStanding(ClientWorld world)
    {
        var map = world.Map;
        // Recomputed from scratch: only ungrown trees and unripe crops inside the static area set
        // it again.
        _nextGrowth = int.MaxValue;
        // Every layer is begun before any Add and ended after all of them, even when nothing is in
        // range.
        foreach (var layer in new[] { _trunks, _crowns, _rocks, _stakes, _deposits, _houses, _roofs })
        {
            layer.Begin();
        }
        _fields.Begin();
        _borders.Begin();

        foreach (var (tile, grownAt) in world.Trees)
        {
            var at = At(map, tile);
            if (!_staticArea.HasPoint(at)) continue;
            // An ungrown tree draws at half size, with its crown 6 pixels up instead of 12.
            bool grown = world.Tick >= grownAt;
            if (!grown) _nextGrowth = Math.Min(_nextGrowth, grownAt);
            float scale = grown ? 1f : 0.5f;
            var fog = TerrainMesh.FogUv(tile, map);
            // Depth is set before each Add, so both parts sort by the tree's foot.
            _bands.Depth = at.Y;
            _trunks.Add(at, scale, new Color(0.42f, 0.3f, 0.18f), fog);
            _crowns.Add(at - new Vector2(0f, 12f * scale), scale, new Color(0.18f, 0.45f, 0.2f), fog);
        }

        foreach (var (tile, rock) in world.Rocks)
        {
            var at = At(map, tile);
            if (!_staticArea.HasPoint(at)) continue;
            _bands.Depth = at.Y;
            // Scale grows by a quarter per stage, or by three eighths for large rocks: stage 2
            // large gives 0.5 + 0.25 × 2 × 1.5 = 1.25.
            _rocks.Add(at - new Vector2(0f, 3f), 0.5f + 0.25f * rock.Stage * (rock.Size == RockSize.Large ? 1.5f : 1f), new Color(0.6f, 0.59f, 0.57f), TerrainMesh.FogUv(tile, map));
        }

        foreach (var (tile, ripensAt) in world.Crops)
        {
            var at = At(map, tile);
            if (!_staticArea.HasPoint(at)) continue;
            bool ripe = world.Tick >= ripensAt;
            if (!ripe) _nextGrowth = Math.Min(_nextGrowth, ripensAt);
            // Fields lie flat, so they go in a plain instance layer with no depth and no fog.
            _fields.Add(at, 0.8f, ripe ? new Color(0.88f, 0.75f, 0.3f) : new Color(0.5f, 0.72f, 0.32f));
        }

        // A deposit marker: a stake, with the deposit's colour over it while something is left.
        foreach (var (tile, (kind, _)) in world.Markers)
        {
            var at = At(map, tile);
            if (!_staticArea.HasPoint(at)) continue;
            var fog = TerrainMesh.FogUv(tile, map);
            _bands.Depth = at.Y;
            _stakes.Add(at, 1f, new Color(0.45f, 0.33f, 0.2f), fog);
            // Resource.None leaves the stake alone.
            if (kind != Resource.None)
            {
                _deposits.Add(at - new Vector2(0f, 9f), 1f, DepositColor(kind), fog);
            }
        }

        // The territory's edge: a dot in the owner's colour where his ground meets another's.
        foreach (var (sx, sy) in world.VisibleSectors)
        {
            // Only tiles in the visible sectors are scanned, clamped to the map's rows and
            // columns.
            for (int y = sy * Sectors.Size; y < Math.Min(map.Height, (sy + 1) * Sectors.Size); y++)
            for (int x = sx * Sectors.Size; x < Math.Min(map.Columns, (sx + 1) * Sectors.Size); x++)
            {
                var tile = new HexCoord(x, y);
                int player = world.OwnerOf(tile);
                // Unowned tiles (negative owner), tiles off the map and tiles outside the static
                // area get no dot.
                if (player < 0 || !map.Contains(tile) || !_staticArea.HasPoint(At(map, tile))) continue;
                foreach (var d in HexDirections.All)
                {
                    var next = tile.Neighbor(d);
                    // A neighbour off the map never counts as another owner's ground; the break
                    // keeps one dot per tile however many neighbours differ.
                    if (map.Contains(next) && world.OwnerOf(next) != player)
                    {
                        _borders.Add(At(map, tile), 1f, PlayerColor(player));
                        break;
                    }
                }
            }
        }

        foreach (var building in world.Buildings.Values)
        {
            var at = At(map, building.Tile);
            if (!_staticArea.HasPoint(at) || !world.Shows(building)) continue;
            // Tile-sized buildings draw at 0.6, small at 1, medium at 1.4 and any other size at
            // 1.8.
            float scale = BuildingRules.Size(building.Type) switch
            {
                BuildingSize.Tile => 0.6f,
                BuildingSize.Small => 1f,
                BuildingSize.Medium => 1.4f,
                _ => 1.8f,
            };
            // A stopped building's body is darkened by 0.6, and a remembered building darkens its
            // body and roof by 0.4 more.
            var body = building.Stopped ? BuildingColor(building.Type).Darkened(0.6f) : BuildingColor(building.Type);
            var roof = PlayerColor(building.Player);
            if (world.LooksRemembered(building))
            {
                body = body.Darkened(0.4f);
                roof = roof.Darkened(0.4f);
            }
            var fog = TerrainMesh.FogUv(building.Tile, map);
            _bands.Depth = at.Y;
            // Sites get no roof: at half progress a medium site draws at 1.4 × (0.3 + 0.35) =
            // 0.91, its colour taken 60% toward pale with alpha 0.8.
            if (building.IsSite)
            {
                // A site: a pale frame that fills out as its materials arrive.
                _houses.Add(at, scale * (0.3f + 0.7f * building.ProgressFraction), body.Lerp(new Color(0.85f, 0.8f, 0.7f), 0.6f) with { A = 0.8f }, fog);
                continue;
            }
            _houses.Add(at, scale, body, fog);
            _roofs.Add(at - new Vector2(0f, 12f * scale), scale, roof, fog);
        }

        foreach (var layer in new[] { _trunks, _crowns, _rocks, _stakes, _deposits, _houses, _roofs })
        {
            layer.End();
        }
        _fields.End();
        _borders.End();
    }

    /// <summary>The settlers, beasts and boats in view, and the rings of the selected and the highlighted.</summary>
    private void DrawSettlers(ClientWorld world, float renderTick, Rect2 screen)
    {
        var map = world.Map;
        // Visibility, task, state and position are asked at the whole tick; only the drawn
        // position and the animation use the fraction.
        int tick = (int)MathF.Floor(renderTick);
        _figures.Begin();
        _carriers?.Begin();
        _rings.Begin();
        int shown = 0;
        foreach (var settler in world.Settlers.Values)
        {
            // Garrisoned settlers are skipped even when shown.
            if (!world.ShowsSettler(settler, tick) || settler.TaskAt(tick) == SettlerTask.Garrisoned) continue;
            var (x, y) = UnitSelection.DrawnAt(world, settler, renderTick);
            var at = new Vector2(x, y);
            // Culled before counting, so SettlersDrawn counts only settlers in view.
            if (!screen.HasPoint(at)) continue;
            shown++;
            var position = settler.PositionAt(map, tick);
            var state = settler.StateAt(tick);
            // A settler faces left when its next tile lies left of its current one, and right
            // otherwise.
            bool left = At(map, position.Next).X < At(map, position.Tile).X;
            // The animation advances one step every two render ticks.
            int step = (int)(renderTick * 0.5f);
            _bands.Depth = at.Y;
            if (_carriers is not null && settler.Kind == SettlerKind.Carrier)
            {
                // Walking carriers cycle from the walk or carry first frame by step, and others
                // show the idle column; the row comes from the direction between the tile and the
                // next one.
                int column = state == SettlerState.Walking
                    ? (settler.Carrying is null ? RenderedSprites.WalkFirst : RenderedSprites.CarryFirst) + step % RenderedSprites.WalkFrames
                    : RenderedSprites.Idle;
                _carriers.Add(at, 1f, PlayerColor(settler.Player), new Vector4(column, RenderedSprites.Row(position.Tile, position.Next), 0f, 0f));
            }
            else
            {
                int frame;
                float scale = 1f;
                var colour = Wildlife.IsWild(settler.Kind) ? BeastColor : PlayerColor(settler.Player);
                if (Boats.IsBoat(settler.Kind))
                {
                    scale = 1.6f;
                    // Boats switch between two frames every 7 ticks and draw at 1.6 times size.
                    frame = settler.Kind switch
                    {
                        SettlerKind.Ferry => SettlerSprites.FerryFirst,
                        SettlerKind.CargoBoat => SettlerSprites.CargoBoatFirst,
                        _ => SettlerSprites.WarshipFirst,
                    } + (int)(renderTick / 7f) % 2;
                }
                else if (Wildlife.IsWild(settler.Kind))
                {
                    // Wild animals use the deer frames: four while walking, two grazing while
                    // working, and idle otherwise.
                    frame = state switch
                    {
                        SettlerState.Walking => SettlerSprites.DeerWalkFirst + step % 4,
                        SettlerState.Working => SettlerSprites.DeerGrazeFirst + step % 2,
                        _ => SettlerSprites.DeerIdle,
                    };
                }
                else
                {
                    frame = state switch
                    {
                        SettlerState.Walking => SettlerSprites.WalkFirst + step % SettlerSprites.WalkFrames,
                        SettlerState.Working => SettlerSprites.WorkFirst + step % SettlerSprites.WorkFrames,
                        _ => SettlerSprites.Idle,
                    };
                }
                _figures.Add(at, scale, colour, SettlerSprites.Custom(frame, left));
            }
            // A selected settler's ring wins over the highlight ring.
            if (Selection?.IsSelected(settler.Id) == true)
            {
                _rings.Add(at, 1f, SelectedColor);
            }
            else if (Highlight is { } good && settler.Carrying == good)
            {
                _rings.Add(at, 1f, OverlayColor);
            }
        }
        _figures.End();
        _carriers?.End();
        _rings.End();
        SettlersDrawn = shown;
    }

    /// <summary>The marks flat on the ground: a settler's route, the work area, fish waters, the
    /// highlighted good's buildings, the hovered footprint and the placement dots.</summary>
    private void DrawMarks(ClientWorld world)
    {
        var map = world.Map;
        _marks.Begin();
        // Route marks at half scale for each tile WalkTiles yields, if that settler is still in
        // the world.
        if (RouteOf >= 0 && world.Settlers.TryGetValue(RouteOf, out var walker))
        {
            foreach (var tile in walker.WalkTiles())
            {
                _marks.Add(At(map, tile), 0.5f, RouteColor);
            }
        }
        if (WorkArea is (var centre, var radius))
        {
            // Scans the square of offsets up to the radius and keeps those at exactly that
            // distance, so only the outline is marked; radius 2 checks 25 offsets.
            for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                var tile = centre + new HexCoord(dx, dy);
                if (map.Contains(tile) && HexCoord.Distance(centre, tile) == radius)
                {
                    _marks.Add(At(map, tile), 0.9f, WorkAreaColor);
                }
            }
            if (ShowFishWaters)
            {
                // Fish waters are shown only together with a work area.
                foreach (var tile in WorkAreas.FishWaters(map, centre, radius))
                {
                    _marks.Add(At(map, tile), 0.9f, FishReachColor);
                }
            }
        }
        if (Highlight is { } good)
        {
            foreach (var building in world.Buildings.Values)
            {
                // Only the player's own buildings that take the good as an input are marked.
                if (building.Player == world.PlayerId && building.Input(good) > 0)
                {
                    _marks.Add(At(map, building.Tile), 1f, OverlayColor);
                }
            }
        }
        // A footprint with at least one tile replaces the single hovered mark.
        if (HoverFootprint is { Count: > 0 } footprint)
        {
            foreach (var tile in footprint)
            {
                _marks.Add(At(map, tile), 0.95f, HoverColor);
            }
        }
        else if (Hovered is { } hovered)
        {
            _marks.Add(At(map, hovered), 0.95f, HoverColor);
        }
        _marks.End();

        _dots.Begin();
        // Dots show only while a building type is being placed.
        if (Placement is { Type: not null } placement)
        {
            foreach (var (tile, ground) in placement.Dots)
            {
                _dots.Add(At(map, tile), 1f, ground switch
                {
                    Ground.Flat => LevelDot,
                    Ground.SomeDigging => DigDot,
                    _ => SteepDot,
                });
            }
        }
        _dots.End();
    }
}
