// Engine stand-in: Godot's Quaternion value type (a rotation as x, y, z, w), computed for real (the client's math).
namespace Godot;

public partial struct Quaternion
{
	public float X;
	public float Y;
	public float Z;
	public float W;
	public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}
