namespace Godot;

public partial class ConfigFile : RefCounted
{
	public ConfigFile() { }
	public Variant GetValue(string section, string key, Variant @default = default) => throw new System.NotImplementedException();
	public Error Load(string path) => throw new System.NotImplementedException();
	public Error Save(string path) => throw new System.NotImplementedException();
	public void SetValue(string section, string key, Variant value) => throw new System.NotImplementedException();
}
