namespace Godot;

public partial struct Vector3
{
	public static Vector3 Back { get; set; }
	public static Vector3 Forward { get; set; }
	public static Vector3 One { get; set; }
	public static Vector3 Right { get; set; }
	public static Vector3 Up { get; set; }
	public static Vector3 Zero { get; set; }
	public Vector3(float x, float y, float z) { }
	public Vector3 Cross(Vector3 with) => throw new System.NotImplementedException();
	public float DistanceSquaredTo(Vector3 to) => throw new System.NotImplementedException();
	public float DistanceTo(Vector3 to) => throw new System.NotImplementedException();
	public float LengthSquared() => throw new System.NotImplementedException();
	public Vector3 Lerp(Vector3 to, float weight) => throw new System.NotImplementedException();
	public Vector3 Normalized() => throw new System.NotImplementedException();
	public static Vector3 operator +(Vector3 left, Vector3 right) => throw new System.NotImplementedException();
	public static Vector3 operator /(Vector3 vec, float divisor) => throw new System.NotImplementedException();
	public static Vector3 operator *(Vector3 left, Vector3 right) => throw new System.NotImplementedException();
	public static Vector3 operator *(Vector3 vec, float scale) => throw new System.NotImplementedException();
	public static Vector3 operator -(Vector3 left, Vector3 right) => throw new System.NotImplementedException();
	public static Vector3 operator -(Vector3 vec) => throw new System.NotImplementedException();
	public float X;
	public float Y;
	public float Z;
}
