namespace Godot;

public partial class QuadMesh : PlaneMesh
{
	public QuadMesh() { }
}
