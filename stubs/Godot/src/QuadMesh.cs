// Engine stand-in: Godot's QuadMesh (a PlaneMesh facing the camera; keeps its size).
namespace Godot;

public partial class QuadMesh : PlaneMesh
{
	public QuadMesh() { }
}
