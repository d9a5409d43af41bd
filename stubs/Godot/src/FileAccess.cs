// Engine stand-in: Godot's FileAccess (whole-file reads of real files, res:// and user:// included).
namespace Godot;

public partial class FileAccess : RefCounted
{
	public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

	// Godot's script-facing reads are quiet: a file that can't be opened comes back empty.
	public static byte[] GetFileAsBytes(string path)
	{
		try { return File.ReadAllBytes(ProjectSettings.GlobalizePath(path)); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
	}

	public static string GetFileAsString(string path)
	{
		try { return File.ReadAllText(ProjectSettings.GlobalizePath(path), System.Text.Encoding.UTF8); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
	}

	/// <summary>The Error that Godot gives for a file that could not be opened.</summary>
	internal static Error OpenError(Exception e) => e switch
	{
		FileNotFoundException or DirectoryNotFoundException => Error.FileNotFound,
		UnauthorizedAccessException => Error.FileNoPermission,
		_ => Error.FileCantOpen,
	};

	/// <summary>The real path to write a file at; user:// itself always exists, as in Godot.</summary>
	internal static string WritePath(string path)
	{
		if (path.StartsWith("user://") && !string.IsNullOrEmpty(ProjectSettings.UserRoot))
			Directory.CreateDirectory(ProjectSettings.UserRoot);
		return ProjectSettings.GlobalizePath(path);
	}
}
