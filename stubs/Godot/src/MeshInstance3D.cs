// Engine stand-in: Godot's MeshInstance3D (keeps its mesh and per-surface materials; no renderer draws them).
namespace Godot;

public partial class MeshInstance3D : GeometryInstance3D
{
	internal readonly Dictionary<int, Material> SurfaceMaterials = new();

	public Mesh Mesh { get; set; }
	public MeshInstance3D() { }
	public void SetSurfaceOverrideMaterial(int surface, Material material) => SurfaceMaterials[surface] = material;
}
