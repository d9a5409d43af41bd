namespace Godot;

public partial class MultiMeshInstance3D : GeometryInstance3D
{
	public MultiMesh Multimesh { get; set; }
	public MultiMeshInstance3D() { }
}
