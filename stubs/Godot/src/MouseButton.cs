namespace Godot;

public enum MouseButton
{
	Left = 1,
	Right = 2,
	Middle = 3,
	WheelUp = 4,
	WheelDown = 5,
}
