namespace Godot;

public partial class CanvasLayer : Node
{
	public bool Visible { get; set; }
	public CanvasLayer() { }
}
