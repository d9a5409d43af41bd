// Engine stand-in: Godot's InputEventMouseButton (an input event's fields, as the client makes and reads them).
namespace Godot;

public partial class InputEventMouseButton : InputEventMouse
{
	public MouseButton ButtonIndex { get; set; }
	public bool DoubleClick { get; set; }
	public bool Pressed { get; set; }
	public InputEventMouseButton() { }
}
