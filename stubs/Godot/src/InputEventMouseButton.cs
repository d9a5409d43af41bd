namespace Godot;

public partial class InputEventMouseButton : InputEventMouse
{
	public MouseButton ButtonIndex { get; set; }
	public bool DoubleClick { get; set; }
	public bool Pressed { get; set; }
	public InputEventMouseButton() { }
}
