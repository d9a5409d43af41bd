// Engine stand-in: Godot's Vector4 value type, computed for real (the client's math).
namespace Godot;

public partial struct Vector4
{
	public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
	public float W;
	public float X;
	public float Y;
	public float Z;
	public override string ToString() => System.FormattableString.Invariant($"({X}, {Y}, {Z}, {W})");
}
