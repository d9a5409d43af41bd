// Engine stand-in: Godot's DirectionalLight3D (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class DirectionalLight3D : Light3D
{
	public float DirectionalShadowMaxDistance { get; set; }
	public DirectionalLight3D.ShadowMode DirectionalShadowMode { get; set; }
	public DirectionalLight3D() { }
	public enum ShadowMode
	{
		Parallel2Splits = 1,
	}
}
