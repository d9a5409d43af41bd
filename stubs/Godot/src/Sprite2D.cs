// Engine stand-in: Godot's Sprite2D (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class Sprite2D : Node2D
{
	public bool Centered { get; set; }
	public Texture2D Texture { get; set; }
	public Sprite2D() { }
}
