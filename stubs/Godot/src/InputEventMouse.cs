// Engine stand-in: Godot's InputEventMouse (an input event's fields, as the client makes and reads them).
namespace Godot;

public partial class InputEventMouse : InputEventWithModifiers
{
	public MouseButtonMask ButtonMask { get; set; }
	public Vector2 Position { get; set; }
	public Vector2 GlobalPosition { get; set; }
}
