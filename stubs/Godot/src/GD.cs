namespace Godot;

public static partial class GD
{
	public static Resource Load(string path) => throw new System.NotImplementedException();
	public static T Load<T>(string path) where T : class => throw new System.NotImplementedException();
	public static void Print(string what) => throw new System.NotImplementedException();
	public static void PrintErr(string what) => throw new System.NotImplementedException();
	public static void PushWarning(string message) => throw new System.NotImplementedException();
}
