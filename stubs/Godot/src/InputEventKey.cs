namespace Godot;

public partial class InputEventKey : InputEventWithModifiers
{
	public bool Echo { get; set; }
	public Key Keycode { get; set; }
	public bool Pressed { get; set; }
}
