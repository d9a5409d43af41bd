// Engine stand-in: Godot's PlaneMesh (keeps its size; its surface is built by no renderer).
namespace Godot;

public partial class PlaneMesh : PrimitiveMesh
{
	public Vector2 Size { get; set; }
}
