namespace Godot;

using Godot.Collections;

public partial class ArrayMesh : Mesh
{
	public Aabb CustomAabb { get; set; }
	public ArrayMesh() { }
	public void AddSurfaceFromArrays(Mesh.PrimitiveType primitive, Collections.Array arrays, Array<Collections.Array> blendShapes = default, Collections.Dictionary lods = default, Mesh.ArrayFormat flags = (Mesh.ArrayFormat)0) => throw new System.NotImplementedException();
	public void ClearSurfaces() => throw new System.NotImplementedException();
}
