// Engine stand-in: Godot's Basis value type (a 3x3 matrix kept as rows; X, Y, Z are its columns), computed for real (the client's math).
namespace Godot;

public partial struct Basis
{
	public static Basis Identity => new(new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f));
	public Vector3 X { get => new(Row0.X, Row1.X, Row2.X); set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; } }
	public Vector3 Y { get => new(Row0.Y, Row1.Y, Row2.Y); set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; } }
	public Vector3 Z { get => new(Row0.Z, Row1.Z, Row2.Z); set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; } }
	// The rotation a quaternion stands for; a quaternion that is not of unit length is scaled down to one.
	public Basis(Quaternion quaternion)
	{
		float s = 2f / (quaternion.X * quaternion.X + quaternion.Y * quaternion.Y + quaternion.Z * quaternion.Z + quaternion.W * quaternion.W);
		float x = quaternion.X, y = quaternion.Y, z = quaternion.Z, w = quaternion.W;
		Row0 = new Vector3(1f - s * (y * y + z * z), s * (x * y - w * z), s * (x * z + w * y));
		Row1 = new Vector3(s * (x * y + w * z), 1f - s * (x * x + z * z), s * (y * z - w * x));
		Row2 = new Vector3(s * (x * z - w * y), s * (y * z + w * x), 1f - s * (x * x + y * y));
	}
	public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
	{
		Row0 = new Vector3(column0.X, column1.X, column2.X);
		Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
		Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
	}
	// A right-handed turn by angle (radians) about the axis (Rodrigues' formula).
	public Basis(Vector3 axis, float angle)
	{
		Vector3 n = axis.Normalized();
		float cos = System.MathF.Cos(angle), sin = System.MathF.Sin(angle), t = 1f - cos;
		Row0 = new Vector3(cos + t * n.X * n.X, t * n.X * n.Y - sin * n.Z, t * n.X * n.Z + sin * n.Y);
		Row1 = new Vector3(t * n.X * n.Y + sin * n.Z, cos + t * n.Y * n.Y, t * n.Y * n.Z - sin * n.X);
		Row2 = new Vector3(t * n.X * n.Z - sin * n.Y, t * n.Y * n.Z + sin * n.X, cos + t * n.Z * n.Z);
	}
	public static Basis FromScale(Vector3 scale) => new(new Vector3(scale.X, 0f, 0f), new Vector3(0f, scale.Y, 0f), new Vector3(0f, 0f, scale.Z));
	// Right applied first, then left: each column of right taken through left.
	public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);
	public static Vector3 operator *(Basis basis, Vector3 vector) => new(Dot(basis.Row0, vector), Dot(basis.Row1, vector), Dot(basis.Row2, vector));
	public static Vector3 operator *(Vector3 vector, Basis basis) => new(Dot(basis.X, vector), Dot(basis.Y, vector), Dot(basis.Z, vector));
	private static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
	public Vector3 Row0;
	public Vector3 Row1;
	public Vector3 Row2;
}
