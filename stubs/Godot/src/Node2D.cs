namespace Godot;

public partial class Node2D : CanvasItem
{
	public Vector2 Position { get; set; }
	public Vector2 Scale { get; set; }
	public Node2D() { }
}
