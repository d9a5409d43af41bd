// Engine stand-in: Godot's MultiMesh (keeps its mesh, instance count and buffer; draws nothing).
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
	// -1, Godot's default, shows every instance.
	public int VisibleInstanceCount { get; set; } = -1;
	public MultiMesh() { }
	public enum TransformFormatEnum
	{
		Transform2D = 0,
		Transform3D = 1,
	}
}
