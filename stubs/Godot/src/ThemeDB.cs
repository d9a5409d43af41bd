// Engine stand-in: Godot's ThemeDB (hands out the fallback font).
namespace Godot;

public static partial class ThemeDB
{
	public static Font FallbackFont { get; set; } = new Font();
}
