namespace Godot;

public partial class ShaderMaterial : Material
{
	public Shader Shader { get; set; }
	public ShaderMaterial() { }
	public void SetShaderParameter(StringName param, Variant value) => throw new System.NotImplementedException();
}
