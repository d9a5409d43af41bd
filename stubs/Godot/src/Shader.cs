namespace Godot;

public partial class Shader : Resource
{
	public string Code { get; set; }
	public Shader() { }
}
