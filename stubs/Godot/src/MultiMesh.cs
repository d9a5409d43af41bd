namespace Godot;

public partial class MultiMesh : Resource
{
	public int InstanceCount { get; set; }
	public float[] Buffer { get; set; }
	public Aabb CustomAabb { get; set; }
	public Mesh Mesh { get; set; }
	public MultiMesh.TransformFormatEnum TransformFormat { get; set; }
	public bool UseColors { get; set; }
	public bool UseCustomData { get; set; }
	public int VisibleInstanceCount { get; set; }
	public MultiMesh() { }
	public enum TransformFormatEnum
	{
		Transform2D = 0,
		Transform3D = 1,
	}
}
