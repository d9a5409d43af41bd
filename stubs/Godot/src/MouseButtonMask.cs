// Engine stand-in: Godot's MouseButtonMask enum (the members the client names, with Godot's values).
namespace Godot;

public enum MouseButtonMask : long
{
	Left = 1,
}
