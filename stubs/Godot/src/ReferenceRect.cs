// Engine stand-in: Godot's ReferenceRect (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class ReferenceRect : Control
{
	public Color BorderColor { get; set; }
	public float BorderWidth { get; set; }
	public bool EditorOnly { get; set; }
	public ReferenceRect() { }
}
