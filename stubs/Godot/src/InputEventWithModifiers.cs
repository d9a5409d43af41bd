namespace Godot;

public partial class InputEventWithModifiers : InputEventFromWindow
{
	public bool AltPressed { get; set; }
	public bool CtrlPressed { get; set; }
	public bool ShiftPressed { get; set; }
}
