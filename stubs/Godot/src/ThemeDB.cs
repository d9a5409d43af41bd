namespace Godot;

public static partial class ThemeDB
{
	public static Font FallbackFont { get; set; }
}
