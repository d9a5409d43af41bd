// Engine stand-in: Godot's GD (printing to stdout and stderr, loading through ResourceLoader).
namespace Godot;

public static partial class GD
{
	public static Resource Load(string path) => ResourceLoader.Load(path);
	public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
	public static void Print(string what) => Console.Out.WriteLine(what);
	public static void PrintErr(string what) => Console.Error.WriteLine(what);
	public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

	/// <summary>What the engine prints when one of its own checks fails (Godot's ERR_FAIL_*_MSG).</summary>
	internal static void EngineError(string message) => PrintErr("ERROR: " + message);
}
