// Engine stand-in: Godot's ShaderMaterial (keeps its shader and parameters; shades nothing).
namespace Godot;

public partial class ShaderMaterial : Material
{
	public Shader Shader { get; set; }
	/// <summary>The parameters set so far, by name.</summary>
	internal readonly Dictionary<string, Variant> Parameters = [];
	public ShaderMaterial() { }
	public void SetShaderParameter(StringName param, Variant value) => Parameters[param.ToString()] = value;
}
