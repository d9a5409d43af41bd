namespace Godot;

public partial class MeshInstance3D : GeometryInstance3D
{
	public Mesh Mesh { get; set; }
	public MeshInstance3D() { }
	public void SetSurfaceOverrideMaterial(int surface, Material material) => throw new System.NotImplementedException();
}
