namespace Godot;

public partial class Texture2D : Texture
{
	public Image GetImage() => throw new System.NotImplementedException();
	public Vector2 GetSize() => throw new System.NotImplementedException();
}
