// Engine stand-in: Godot's ResourceLoader (sees which files are there; decodes none, so a load fails as Godot's does).
namespace Godot;

public static partial class ResourceLoader
{
	public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

	public static T Load<T>(string path, string typeHint = null, ResourceLoader.CacheMode cacheMode = (ResourceLoader.CacheMode)1) where T : class
		=> (T)(object)Load(path, typeHint, cacheMode);

	// No image, sound or scene decoder stands behind this: what is there is unreadable, what isn't is missing.
	public static Resource Load(string path, string typeHint = "", ResourceLoader.CacheMode cacheMode = (ResourceLoader.CacheMode)1)
	{
		GD.EngineError(Exists(path)
			? $"No loader found for resource: {path} (expected type: {typeHint})"
			: $"Resource file not found: {path} (expected type: {typeHint})");
		return null;
	}

	public enum CacheMode
	{
		Reuse = 1,
	}
}
