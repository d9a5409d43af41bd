// Engine stand-in: Godot's MouseButton enum (the members the client names, with Godot's values).
namespace Godot;

public enum MouseButton
{
	Left = 1,
	Right = 2,
	Middle = 3,
	WheelUp = 4,
	WheelDown = 5,
}
