// Engine stand-in: Godot's MeshInstance2D (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class MeshInstance2D : Node2D
{
	public Mesh Mesh { get; set; }
	public MeshInstance2D() { }
}
