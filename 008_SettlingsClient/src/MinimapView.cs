using System;
using Godot;
using Settlings.Client.Core;

namespace Settlings.Client;

/// <summary>
/// The minimap on screen: what you know, what you saw, who owns what, and where you are looking.
/// </summary>
/// <remarks>
/// One texture with a pixel per tile, rewritten when the picture changes, at most four times a second.
///
/// The raw material is the shared colour maths in <see cref="MinimapImage"/>.
/// </remarks>
public partial class MinimapView : Control
{
    private static readonly Color ViewColour = new(1, 1, 1, 0.9f);

    /// <summary>The least time between two repaints: often enough for a fort going up, rare enough to cost nothing.</summary>
    private const double RepaintSeconds = 0.25;

    private byte[] _rgba                 = Array.Empty<byte>();
    private Image? _image;
    private ImageTexture? _texture;
    private ClientWorld? _world;
    /// <summary>
    /// Change counters for each layer at the last repaint; -1 never matches, so the first Refresh
    /// after a world change always paints.
    /// </summary>
    private (int Seen, int Territory, int Buildings, int Ground) _painted = (-1, -1, -1, -1);
    /// <summary>
    /// Starts full, so the first repaint does not wait a quarter of a second.
    /// </summary>
    private double _sincePaint = RepaintSeconds;

    /// <summary>The viewport quad, in world coordinates, for the rectangle drawn over the map.</summary>
    private Vector2[] _view = Array.Empty<Vector2>();

    public MinimapView()
    {
        ClipContents         = true;
        MouseFilter          = MouseFilterEnum.Stop;
        SizeFlagsHorizontal  = SizeFlags.ExpandFill;
        SizeFlagsVertical    = SizeFlags.ExpandFill;
    }

    /// <summary>Repainted when something on it changed and enough time has passed since the last repaint; the view rectangle every time, because panning is the common case.</summary>
    public void Refresh(ClientWorld world, Vector2[] view, double delta)
    {
        // A new world needs buffers of its own size; the image and texture made here are reused
        // afterwards, so a repaint only updates them.
        if (!ReferenceEquals(world, _world))
        {
            _world   = world;
            _rgba    = new byte[world.Map.TileCount * 4];
            _image   = Image.CreateEmpty(world.Map.Width, world.Map.Height, false, Image.Format.Rgba8);
            _texture = ImageTexture.CreateFromImage(_image);
            _painted = (-1, -1, -1, -1);
        }

        _sincePaint += delta;
        // Terrain and ground share one slot, added together; either one moving changes the sum.
        var now = (world.Sight.Version, world.TerritoryVersion, world.BuildingsVersion, world.TerrainVersion + world.GroundVersion);

        // The wait is skipped on the first paint of a world, so the minimap never starts blank.
        if (now != _painted && (_sincePaint >= RepaintSeconds || _painted.Seen < 0))
        {
            MinimapImage.Paint(world, _rgba);
            _image!.SetData(world.Map.Width, world.Map.Height, false, Image.Format.Rgba8, _rgba);
            _texture!.Update(_image);
            // Time counts again from this repaint, so changes that arrive in a burst share one
            // repaint.
            _painted   = now;
            _sincePaint = 0;
        }

        _view = view;
        QueueRedraw();
    }

    /// <summary>
    /// Built again on every use, so it always follows the control's current size.
    /// </summary>
    private MinimapLayout Layout() => new(_world!.Map.Width, _world.Map.Height, Size.X, Size.Y, _world.Map.Shape);

    public override void _Draw()
    {
        if (_world is null || _texture is null)
            return;

        var layout = Layout();
        var (axisX, axisY, origin) = layout.Transform;
        // The texture has a pixel per tile; this matrix maps it onto the map's shape on screen,
        // and the reset after it keeps the view lines in plain control space.
        DrawSetTransformMatrix(new Transform2D(new Vector2(axisX.Item1, axisX.Item2), new Vector2(axisY.Item1, axisY.Item2), new Vector2(origin.Item1, origin.Item2)));
        DrawTexture(_texture, Vector2.Zero);
        DrawSetTransformMatrix(Transform2D.Identity);

        for (var i = 0; i < _view.Length; ++i)
        {
            var (ax, ay) = layout.ToMinimap(_view[i].X, _view[i].Y);
            // Wraps back to the first corner, which closes the outline; an empty quad draws
            // nothing.
            var (bx, by) = layout.ToMinimap(_view[(i + 1) % _view.Length].X, _view[(i + 1) % _view.Length].Y);
            DrawLine(new Vector2(ax, ay), new Vector2(bx, by), ViewColour, 1.5f);
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (_world is null)
            return;

        var press = @event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true };
        // Dragging with the left button held keeps moving the view, not just the first click.
        var drag  = @event is InputEventMouseMotion motion && (motion.ButtonMask & MouseButtonMask.Left) != 0;
        if (!press && !drag)
            return;

        var position     = ((InputEventMouse)@event).Position;
        var (wx, wy) = Layout().ToWorld(position.X, position.Y);
        Jump?.Invoke(new Vector2(wx, wy));
        // Consumed so the press does not also reach the world under the minimap.
        AcceptEvent();
    }

    /// <summary>Where the click means to look, in world space: the screen chooses where the pivot goes, because only it knows the zoom.</summary>
    public event Action<Vector2>? Jump;
}
