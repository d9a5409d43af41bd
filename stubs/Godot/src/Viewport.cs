// Engine stand-in: Godot's Viewport (the window's size, mouse position, canvas transform from the current Camera2D, a blank texture).
namespace Godot;

public partial class Viewport : Node
{
	/// The root window's size, as Godot's default project opens it.
	internal static readonly Vector2 WindowSize = new(1152, 648);

	internal Vector2 Extent { get; set; } = WindowSize;
	internal Vector2 MousePosition { get; set; }
	internal Camera2D Camera { get; set; }

	/// World to screen: the current Camera2D's position at the centre, scaled by its zoom.
	public Transform2D GetCanvasTransform()
	{
		if (Camera is null || Camera.Tree is null) return Transform2D.Identity;
		Vector2 zoom = Camera.Zoom;
		Vector2 shift = Extent / 2 - Camera.GlobalPosition * zoom;
		return new Transform2D(new Vector2(zoom.X, 0), new Vector2(0, zoom.Y), shift);
	}

	public Vector2 GetMousePosition() => MousePosition;

	public ViewportTexture GetTexture() => new(this);

	public Rect2 GetVisibleRect() => new(Vector2.Zero, Extent);

	public void SetInputAsHandled() => EngineLoop.InputHandled = true;

	public void WarpMouse(Vector2 position) => MousePosition = position;
}
