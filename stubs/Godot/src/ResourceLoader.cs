namespace Godot;

public static partial class ResourceLoader
{
	public static bool Exists(string path, string typeHint = "") => throw new System.NotImplementedException();
	public static T Load<T>(string path, string typeHint = null, ResourceLoader.CacheMode cacheMode = (ResourceLoader.CacheMode)1) where T : class => throw new System.NotImplementedException();
	public static Resource Load(string path, string typeHint = "", ResourceLoader.CacheMode cacheMode = (ResourceLoader.CacheMode)1) => throw new System.NotImplementedException();
	public enum CacheMode
	{
		Reuse = 1,
	}
}
