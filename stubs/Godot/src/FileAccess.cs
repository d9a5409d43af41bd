namespace Godot;

public partial class FileAccess : RefCounted
{
	public static bool FileExists(string path) => throw new System.NotImplementedException();
	public static byte[] GetFileAsBytes(string path) => throw new System.NotImplementedException();
	public static string GetFileAsString(string path) => throw new System.NotImplementedException();
}
