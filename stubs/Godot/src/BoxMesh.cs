namespace Godot;

public partial class BoxMesh : PrimitiveMesh
{
	public Vector3 Size { get; set; }
	public BoxMesh() { }
}
