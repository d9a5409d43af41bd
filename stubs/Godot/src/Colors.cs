// Engine stand-in: Godot's Colors table of named colours, computed for real (the client's math).
namespace Godot;

public static partial class Colors
{
	public static Color Black => new(0f, 0f, 0f);
	public static Color White => new(1f, 1f, 1f);
}
