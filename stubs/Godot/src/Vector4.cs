namespace Godot;

public partial struct Vector4
{
	public Vector4(float x, float y, float z, float w) { }
	public float W;
	public float X;
	public float Y;
	public float Z;
}
