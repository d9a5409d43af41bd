namespace Godot;

public partial class ColorRect : Control
{
	public Color Color { get; set; }
	public ColorRect() { }
}
