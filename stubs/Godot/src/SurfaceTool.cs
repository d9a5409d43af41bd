namespace Godot;

public partial class SurfaceTool : RefCounted
{
	public SurfaceTool() { }
	public void AddIndex(int index) => throw new System.NotImplementedException();
	public void AddVertex(Vector3 vertex) => throw new System.NotImplementedException();
	public void Begin(Mesh.PrimitiveType primitive) => throw new System.NotImplementedException();
	public ArrayMesh Commit(ArrayMesh existing = default, ulong flags = 0) => throw new System.NotImplementedException();
	public void GenerateTangents() => throw new System.NotImplementedException();
	public void SetColor(Color color) => throw new System.NotImplementedException();
	public void SetNormal(Vector3 normal) => throw new System.NotImplementedException();
	public void SetUV(Vector2 uV) => throw new System.NotImplementedException();
	public void SetUV2(Vector2 uV2) => throw new System.NotImplementedException();
}
