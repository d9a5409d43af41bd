// Engine stand-in: Godot's InputEventKey (an input event's fields, as the client makes and reads them).
namespace Godot;

public partial class InputEventKey : InputEventWithModifiers
{
	public bool Echo { get; set; }
	public Key Keycode { get; set; }
	public bool Pressed { get; set; }
}
