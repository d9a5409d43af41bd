// Engine stand-in: Godot's Aabb value type (a 3D box by corner and size), computed for real (the client's math).
namespace Godot;

public partial struct Aabb
{
	public Vector3 Position { get; set; }
	public Vector3 Size { get; set; }
	public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
}
