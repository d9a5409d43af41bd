// Engine stand-in: Godot's Vector3 value type (Y up, -Z forward), computed for real (the client's math).
namespace Godot;

public partial struct Vector3
{
	public static Vector3 Back => new(0f, 0f, 1f);
	public static Vector3 Forward => new(0f, 0f, -1f);
	public static Vector3 One => new(1f, 1f, 1f);
	public static Vector3 Right => new(1f, 0f, 0f);
	public static Vector3 Up => new(0f, 1f, 0f);
	public static Vector3 Zero => new(0f, 0f, 0f);
	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
	public Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
	public float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
	public float DistanceTo(Vector3 to) => System.MathF.Sqrt(DistanceSquaredTo(to));
	public float LengthSquared() => X * X + Y * Y + Z * Z;
	public Vector3 Lerp(Vector3 to, float weight) =>
		new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight), Mathf.Lerp(Z, to.Z, weight));
	// A zero vector stays zero rather than turning into NaN.
	public Vector3 Normalized()
	{
		float squared = LengthSquared();
		return squared == 0f ? Zero : this / System.MathF.Sqrt(squared);
	}
	public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
	public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
	public static Vector3 operator *(Vector3 left, Vector3 right) => new(left.X * right.X, left.Y * right.Y, left.Z * right.Z);
	public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
	public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
	public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
	public override string ToString() => System.FormattableString.Invariant($"({X}, {Y}, {Z})");
	public float X;
	public float Y;
	public float Z;
}
