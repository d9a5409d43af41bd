// Engine stand-in: Godot's Shader (keeps its code; compiles nothing).
namespace Godot;

public partial class Shader : Resource
{
	public string Code { get; set; }
	public Shader() { }
}
