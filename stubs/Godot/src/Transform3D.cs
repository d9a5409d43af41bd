// Engine stand-in: Godot's Transform3D value type (a Basis and an Origin), computed for real (the client's math).
namespace Godot;

public partial struct Transform3D
{
	public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
	public Basis Basis;
	// Right applied first, then left: the bases compose and right's origin is carried through left.
	public static Transform3D operator *(Transform3D left, Transform3D right) =>
		new(left.Basis * right.Basis, left.Basis * right.Origin + left.Origin);
	public Vector3 Origin;
}
