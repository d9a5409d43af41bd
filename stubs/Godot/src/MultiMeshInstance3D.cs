// Engine stand-in: Godot's MultiMeshInstance3D (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class MultiMeshInstance3D : GeometryInstance3D
{
	public MultiMesh Multimesh { get; set; }
	public MultiMeshInstance3D() { }
}
