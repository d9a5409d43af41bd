// Engine stand-in: Godot's ColorRect (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class ColorRect : Control
{
	public Color Color { get; set; }
	public ColorRect() { }
}
