namespace Godot;

public static partial class OS
{
	public static string[] GetCmdlineUserArgs() => throw new System.NotImplementedException();
	public static bool HasFeature(string tagName) => throw new System.NotImplementedException();
}
