// Engine stand-in: Godot's Node3D (a transform; the global one goes through every Node3D above it).
namespace Godot;

public partial class Node3D : Node
{
	public Basis Basis { get; set; } = Basis.Identity;
	public Vector3 Position { get; set; }

	public Transform3D Transform
	{
		get => new(Basis, Position);
		set { Basis = value.Basis; Position = value.Origin; }
	}

	public Node3D() { }

	internal Transform3D GlobalTransform => Parent is Node3D parent ? parent.GlobalTransform * Transform : Transform;

	/// Places it at the position, facing the target (its -Z axis toward it), in its parent's space.
	public void LookAtFromPosition(Vector3 position, Vector3 target, Nullable<Vector3> up)
	{
		Vector3 back = (position - target).Normalized();
		Vector3 right = (up ?? Vector3.Up).Cross(back).Normalized();
		Basis = new Basis(right, back.Cross(right), back);
		Position = position;
	}
}
