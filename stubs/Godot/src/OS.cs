// Engine stand-in: Godot's OS (the words after the second `--`; this is no exported build).
namespace Godot;

public static partial class OS
{
	internal static string[] UserArgs { get; set; } = [];

	public static string[] GetCmdlineUserArgs() => UserArgs;

	/// Only an exported game has the "template" feature; the stand-in runs as the editor's run would.
	public static bool HasFeature(string tagName) => tagName is "pc" or "linux" or "64";
}
