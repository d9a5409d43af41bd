// Engine stand-in: Godot's HorizontalAlignment enum (the members the client names, with Godot's values).
namespace Godot;

public enum HorizontalAlignment
{
	Left = 0,
	Center = 1,
	Right = 2,
}
