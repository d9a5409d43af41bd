namespace Godot;

public static partial class Engine
{
	public static double GetFramesPerSecond() => throw new System.NotImplementedException();
}
