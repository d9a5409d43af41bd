namespace Godot;

public partial class Node3D : Node
{
	public Basis Basis { get; set; }
	public Vector3 Position { get; set; }
	public Transform3D Transform { get; set; }
	public Node3D() { }
	public void LookAtFromPosition(Vector3 position, Vector3 target, Nullable<Vector3> up) => throw new System.NotImplementedException();
}
