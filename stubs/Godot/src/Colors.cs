namespace Godot;

public static partial class Colors
{
	public static Color Black { get; set; }
	public static Color White { get; set; }
}
