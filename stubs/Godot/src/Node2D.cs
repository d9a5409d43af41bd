// Engine stand-in: Godot's Node2D (a position and scale on the canvas).
namespace Godot;

public partial class Node2D : CanvasItem
{
	public Vector2 Position { get; set; }
	public Vector2 Scale { get; set; } = new Vector2(1, 1);
	public Node2D() { }

	/// The position through every Node2D above it.
	internal Vector2 GlobalPosition => Parent is Node2D parent ? parent.GlobalPosition + Position * parent.Scale : Position;
}
