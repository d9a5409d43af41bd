// Engine stand-in: Godot's CanvasLayer (its items are drawn in screen space, shown or hidden together).
namespace Godot;

public partial class CanvasLayer : Node
{
	public bool Visible { get; set; } = true;
	public CanvasLayer() { }
}
