namespace Godot;

public partial struct Transform3D
{
	public Transform3D(Basis basis, Vector3 origin) { }
	public Basis Basis;
	public static Transform3D operator *(Transform3D left, Transform3D right) => throw new System.NotImplementedException();
	public Vector3 Origin;
}
