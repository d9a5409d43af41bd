using Godot;

using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client;

// Orthographic overhead camera: drag to pan, wheel to zoom. The buildables' art is drawn face-on, so the world is seen from above.
public sealed class FlatView : IGameView
{
    // Pan speed in world pixels per second at zoom 1; scales with zoom so WASD crosses the screen at the same rate at any level.
    private const float PanSpeed = 900.0f;

    private readonly WorldView _view;
    private readonly Camera2D _camera;

    public FlatView(Node parent, WorldView view, float zoom)
    {
        _view = view;
        // The world view must be in the tree before the camera is made current, so it draws under
        // this camera.
        parent.AddChild(view);
        _camera = new Camera2D { Zoom = Vector2.One * zoom };
        parent.AddChild(_camera);
        _camera.MakeCurrent();
    }

    public HexCoord? Hovered { set => _view.Hovered = value; }
    public System.Collections.Generic.IReadOnlyList<HexCoord>? HoverFootprint { set => _view.HoverFootprint = value; }
    public Color HoverColor { set => _view.HoverColor = value; }
    public PlacementMap? Placement { set => _view.Placement = value; }

    /// <summary>
    /// Flat view draws no front marker, so the value is dropped.
    /// </summary>
    public HexCoord? HoverFront { set { } }

    /// <summary>
    /// Buildings are not singled out on hover in flat view; the value is dropped.
    /// </summary>
    public (BuildingType, Faction, int)? HoverBuilding { set { } }
    public Good? Highlight { set => _view.Highlight = value; }

    public int RouteOf { set => _view.RouteOf = value; }

    public (HexCoord, int)? WorkArea { get => _view.WorkArea; set => _view.WorkArea = value; }

    public bool ShowFishWaters { set => _view.ShowFishWaters = value; }

    // The selection rubber-band arrives in screen pixels; WorldView draws in world pixels, so map it across.
    public Rect2? SelectionBox { set => _view.SelectionBox = value is { } box ? ToWorld() * box : null; }

    public int SettlersDrawn => _view.SettlersDrawn;
    public double[] Timings => _view.Timings;

    public float Zoom => _camera.Zoom.X;

    /// <summary>
    /// Canvas transform maps world to screen; its inverse maps screen pixels back to world pixels
    /// under the current pan and zoom.
    /// </summary>
    private Transform2D ToWorld() => _view.GetViewport().GetCanvasTransform().AffineInverse();

    public void Render(ClientWorld world, float renderTick) => _view.Render(world, renderTick, ToWorld() * _view.GetViewportRect());

    public ClientBuilding BuildingAt(ClientWorld world, Vector2 screen) => world.BuildingCovering(TileAt(world, screen));

    public HexCoord TileAt(ClientWorld world, Vector2 screen)
    {
        var world2d = ToWorld() * screen;
        return HexLayout.TileAt(world2d.X, world2d.Y, world.Map);
    }

    // The screen position of a tile's centre.
    public Vector2 ScreenOf(ClientWorld world, HexCoord tile) =>
        _view.GetViewport().GetCanvasTransform() * WorldView.ToVector(HexLayout.Lifted(tile, world.Map));

    // A settler's small label, a few pixels above the worker actually rendered.
    public System.Func<ClientSettler, (float, float)?> Placer(ClientWorld world, float renderTick)
    {
        var toScreen = _view.GetViewport().GetCanvasTransform();
        return settler =>
        {
            var (wx, wy) = UnitSelection.DrawnAt(world, settler, renderTick);
            var on = toScreen * new Vector2(wx, wy - 10.0f);
            return (on.X, on.Y);
        };
    }

    /// <summary>
    /// The viewport rectangle carried into world pixels, which is the ground currently on screen.
    /// </summary>
    public Rect2 GroundInView(ClientWorld world) => ToWorld() * _view.GetViewportRect();

    // The visible ground's corners in world pixels, leaving out a 264-pixel strip on the left and 128 pixels at the bottom.
    public Vector2[] Outline(ClientWorld world)
    {
        var toWorld = ToWorld();
        var size = _view.GetViewportRect().Size;
        var left = toWorld * new Vector2(HudTheme.ColumnWidth, 0);
        var bottom = toWorld * new Vector2(size.X, size.Y - HudTheme.BarHeight);
        return new[]
        {
            left,
            new Vector2(bottom.X, left.Y),
            bottom,
            new Vector2(left.X, bottom.Y),
        };
    }

    /// <summary>
    /// Raises the target by its altitude times 2.5, then shifts by a screen offset divided by zoom,
    /// so the tile lands at the same screen spot at any zoom.
    /// </summary>
    public void LookAt(ClientWorld world, Vector2 flat) =>
        _camera.Position = new Vector2(flat.X, flat.Y - Ground3D.AltitudeAt(world.Map, flat.X, flat.Y) * 2.5f)
            - new Vector2(132.0f, -64.0f) / _camera.Zoom.X;

    public void ZoomAt(ClientWorld world, Vector2 screen, float factor)
    {
        // Zooming is done about the cursor's offset from the screen centre, since the camera
        // position is the centre of the view.
        var AtScreen = screen - _view.GetViewportRect().Size / 2.0f;
        var (zoom, cameraX, cameraY) = CameraZoom.About(_camera.Zoom.X, _camera.Position.X, _camera.Position.Y, AtScreen.X, AtScreen.Y, factor);
        _camera.Zoom = Vector2.One * zoom;
        _camera.Position = new Vector2(cameraX, cameraY);
    }

    /// <summary>
    /// Dividing by zoom keeps the ground under the pointer: at zoom 2 a 100-pixel drag moves the
    /// camera 50 world pixels.
    /// </summary>
    public void Drag(Vector2 pixels) => _camera.Position -= pixels / _camera.Zoom;

    public void Move(Vector2 direction, float seconds) => _camera.Position += direction * (PanSpeed * seconds) / _camera.Zoom.X;

    public void Turn(float yaw, float pitch) { } // No tilt in flat view.

    public void ResetTurn() { } // Nothing is ever turned here.

    private float _circled;

    // Orbit: circle the given tile at a fixed distance, faster when zoomed out.
    public void Circle(ClientWorld world, HexCoord round, float speed, float seconds)
    {
        // The angle grows more slowly as zoom rises; at zoom 1, speed 3000 turns one radian per
        // second.
        _circled += speed / _camera.Zoom.X / 3000.0f * seconds;
        // The camera sits 3000 world pixels from the tile's lifted centre, not on it.
        _camera.Position = WorldView.ToVector(HexLayout.Lifted(round, world.Map)) + Vector2.FromAngle(_circled) * 3000.0f;
    }
}
