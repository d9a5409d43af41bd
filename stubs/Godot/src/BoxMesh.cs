// Engine stand-in: Godot's BoxMesh (keeps its size; its surface is built by no renderer).
namespace Godot;

public partial class BoxMesh : PrimitiveMesh
{
	public Vector3 Size { get; set; }
	public BoxMesh() { }
}
