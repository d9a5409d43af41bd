namespace Godot;

public partial struct Vector2
{
	public static Vector2 One { get; set; }
	public static Vector2 Zero { get; set; }
	public Vector2(float x, float y) { }
	public Vector2 Clamp(Vector2 min, Vector2 max) => throw new System.NotImplementedException();
	public float DistanceTo(Vector2 to) => throw new System.NotImplementedException();
	public static Vector2 FromAngle(float angle) => throw new System.NotImplementedException();
	public float Length() => throw new System.NotImplementedException();
	public float LengthSquared() => throw new System.NotImplementedException();
	public Vector2 Lerp(Vector2 to, float weight) => throw new System.NotImplementedException();
	public Vector2 Normalized() => throw new System.NotImplementedException();
	public static Vector2 operator +(Vector2 left, Vector2 right) => throw new System.NotImplementedException();
	public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => throw new System.NotImplementedException();
	public static Vector2 operator /(Vector2 vec, float divisor) => throw new System.NotImplementedException();
	public static bool operator ==(Vector2 left, Vector2 right) => throw new System.NotImplementedException();
	public static bool operator !=(Vector2 left, Vector2 right) => throw new System.NotImplementedException();
	public static Vector2 operator *(Vector2 left, Vector2 right) => throw new System.NotImplementedException();
	public static Vector2 operator *(Vector2 vec, float scale) => throw new System.NotImplementedException();
	public static Vector2 operator -(Vector2 left, Vector2 right) => throw new System.NotImplementedException();
	public static Vector2 operator -(Vector2 vec) => throw new System.NotImplementedException();
	public float X;
	public float Y;
}
