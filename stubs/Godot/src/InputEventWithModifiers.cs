// Engine stand-in: Godot's InputEventWithModifiers (an input event's fields, as the client makes and reads them).
namespace Godot;

public partial class InputEventWithModifiers : InputEventFromWindow
{
	public bool AltPressed { get; set; }
	public bool CtrlPressed { get; set; }
	public bool ShiftPressed { get; set; }
}
