// Engine stand-in: Godot's Engine (frames per second, measured over the last second).
namespace Godot;

public static partial class Engine
{
	internal static double FramesPerSecond { get; set; }

	public static double GetFramesPerSecond() => FramesPerSecond;
}
