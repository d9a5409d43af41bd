// Engine stand-in: Godot's Vector2 value type, computed for real (the client's math).
namespace Godot;

public partial struct Vector2 : System.IEquatable<Vector2>
{
	public static Vector2 One => new(1f, 1f);
	public static Vector2 Zero => new(0f, 0f);
	public Vector2(float x, float y) { X = x; Y = y; }
	public Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
	public float DistanceTo(Vector2 to) => (to - this).Length();
	public static Vector2 FromAngle(float angle) => new(System.MathF.Cos(angle), System.MathF.Sin(angle));
	public float Length() => System.MathF.Sqrt(LengthSquared());
	public float LengthSquared() => X * X + Y * Y;
	public Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));
	// A zero vector stays zero rather than turning into NaN.
	public Vector2 Normalized()
	{
		float squared = LengthSquared();
		return squared == 0f ? Zero : this / System.MathF.Sqrt(squared);
	}
	public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
	public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
	public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
	public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
	public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
	public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
	public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
	public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
	public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
	public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
	public override bool Equals(object? obj) => obj is Vector2 other && Equals(other);
	public override int GetHashCode() => System.HashCode.Combine(X, Y);
	public override string ToString() => System.FormattableString.Invariant($"({X}, {Y})");
	public float X;
	public float Y;
}
