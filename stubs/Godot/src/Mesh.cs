// Engine stand-in: Godot's Mesh (keeps its surfaces' arrays and materials; draws nothing).
namespace Godot;

public partial class Mesh : Resource
{
	/// <summary>One surface: how its vertices join, its arrays (one slot per ArrayType), its material.</summary>
	internal sealed record Surface(Mesh.PrimitiveType Primitive, Collections.Array Arrays, Material Material);

	/// <summary>The surfaces, in order.</summary>
	internal readonly List<Surface> Surfaces = [];

	public int GetSurfaceCount() => Surfaces.Count;

	public Material SurfaceGetMaterial(int surfIdx)
	{
		if (surfIdx >= 0 && surfIdx < Surfaces.Count) return Surfaces[surfIdx].Material;
		GD.EngineError($"Index p_idx = {surfIdx} is out of bounds (surfaces.size() = {Surfaces.Count}).");
		return null;
	}

	public enum ArrayFormat : long
	{
	}
	public enum ArrayType
	{
		Vertex = 0,
		Normal = 1,
		Tangent = 2,
		Color = 3,
		TexUV = 4,
		TexUV2 = 5,
		Index = 12,
		Max = 13,
	}
	public enum PrimitiveType
	{
		Triangles = 3,
	}
}
