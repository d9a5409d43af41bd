// Engine stand-in: Godot's ArrayMesh (keeps a copy of each surface's arrays; draws nothing).
namespace Godot;

using Godot.Collections;

public partial class ArrayMesh : Mesh
{
	public Aabb CustomAabb { get; set; }
	public ArrayMesh() { }

	// Godot copies the arrays in, so later changes to the caller's arrays don't reach the mesh.
	public void AddSurfaceFromArrays(Mesh.PrimitiveType primitive, Collections.Array arrays, Array<Collections.Array> blendShapes = default, Collections.Dictionary lods = default, Mesh.ArrayFormat flags = (Mesh.ArrayFormat)0)
	{
		if (arrays.Items.Count != (int)ArrayType.Max)
		{
			GD.EngineError($"Condition \"p_arrays.size() != ARRAY_MAX\" is true ({arrays.Items.Count} arrays, not {(int)ArrayType.Max}).");
			return;
		}
		if (arrays[(int)ArrayType.Vertex].Obj is not System.Array { Length: > 0 })
		{
			GD.EngineError("A surface needs vertices: the vertex array is missing or empty.");
			return;
		}
		var copy = new Collections.Array();
		foreach (var array in arrays.Items)
			copy.Items.Add(array.Obj is System.Array values ? Variant.Wrap(values.Clone()) : array);
		Surfaces.Add(new Surface(primitive, copy, null));
	}

	public void ClearSurfaces() => Surfaces.Clear();
}
