namespace Godot;

public partial struct Quaternion
{
	public Quaternion(float x, float y, float z, float w) { }
}
