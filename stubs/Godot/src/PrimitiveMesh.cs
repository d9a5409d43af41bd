// Engine stand-in: Godot's PrimitiveMesh (a mesh Godot builds from a few sizes: one surface, whose vertices no renderer builds here).
namespace Godot;

public partial class PrimitiveMesh : Mesh
{
	public PrimitiveMesh() => Surfaces.Add(new Surface(PrimitiveType.Triangles, new Collections.Array(), null));
}
