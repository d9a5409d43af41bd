namespace Godot;

public static class EngineProgram
{
	public static int Main(string[] args) => throw new System.NotImplementedException();
}
