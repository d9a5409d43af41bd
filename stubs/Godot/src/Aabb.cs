namespace Godot;

public partial struct Aabb
{
	public Aabb(Vector3 position, Vector3 size) { }
}
