namespace Godot;

public partial class Mesh : Resource
{
	public int GetSurfaceCount() => throw new System.NotImplementedException();
	public Material SurfaceGetMaterial(int surfIdx) => throw new System.NotImplementedException();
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
