// Engine stand-in: Godot's MultiMeshInstance2D (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class MultiMeshInstance2D : Node2D
{
	public MultiMesh Multimesh { get; set; }
	public Texture2D Texture { get; set; }
	public MultiMeshInstance2D() { }
}
