namespace Godot;

public partial struct Basis
{
	public static Basis Identity { get; set; }
	public Vector3 X { get; set; }
	public Vector3 Y { get; set; }
	public Vector3 Z { get; set; }
	public Basis(Quaternion quaternion) { }
	public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { }
	public Basis(Vector3 axis, float angle) { }
	public static Basis FromScale(Vector3 scale) => throw new System.NotImplementedException();
	public static Basis operator *(Basis left, Basis right) => throw new System.NotImplementedException();
	public static Vector3 operator *(Basis basis, Vector3 vector) => throw new System.NotImplementedException();
	public Vector3 Row0;
	public Vector3 Row1;
	public Vector3 Row2;
}
