namespace Godot;

public partial class Sprite2D : Node2D
{
	public bool Centered { get; set; }
	public Texture2D Texture { get; set; }
	public Sprite2D() { }
}
