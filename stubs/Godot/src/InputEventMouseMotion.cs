// Engine stand-in: Godot's InputEventMouseMotion (an input event's fields, as the client makes and reads them).
namespace Godot;

public partial class InputEventMouseMotion : InputEventMouse
{
	public Vector2 Relative { get; set; }
	public InputEventMouseMotion() { }
}
