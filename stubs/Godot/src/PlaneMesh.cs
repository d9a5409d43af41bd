namespace Godot;

public partial class PlaneMesh : PrimitiveMesh
{
	public Vector2 Size { get; set; }
}
