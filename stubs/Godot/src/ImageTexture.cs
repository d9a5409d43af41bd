namespace Godot;

public partial class ImageTexture : Texture2D
{
	public static ImageTexture CreateFromImage(Image image) => throw new System.NotImplementedException();
	public void Update(Image image) => throw new System.NotImplementedException();
}
