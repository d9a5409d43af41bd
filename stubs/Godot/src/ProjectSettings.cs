// Engine stand-in: Godot's ProjectSettings (maps res:// and user:// paths to real folders).
namespace Godot;

public static partial class ProjectSettings
{
	/// <summary>The folder that res:// names: the project folder given with --path.</summary>
	public static string ResourceRoot { get; set; }
	/// <summary>The folder that user:// names: the per-user data folder.</summary>
	public static string UserRoot { get; set; }

	public static string GlobalizePath(string path)
	{
		if (path.StartsWith("res://")) return Globalize(path, "res://", ResourceRoot);
		if (path.StartsWith("user://")) return Globalize(path, "user://", UserRoot);
		return path;
	}

	// As Godot does: "res://x" becomes root + "/x", and with no root the prefix is dropped.
	private static string Globalize(string path, string prefix, string root) => string.IsNullOrEmpty(root)
		? path[prefix.Length..]
		: Path.TrimEndingDirectorySeparator(root) + "/" + path[prefix.Length..];
}
