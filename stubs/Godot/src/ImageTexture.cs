// Engine stand-in: Godot's ImageTexture (a texture that keeps its own copy of an image).
namespace Godot;

public partial class ImageTexture : Texture2D
{
	public static ImageTexture CreateFromImage(Image image)
	{
		if (image is null) { GD.EngineError("Invalid image: null"); return null; }
		if (image.IsEmpty()) { GD.EngineError("Invalid image: image is empty"); return null; }
		return new ImageTexture { Kept = image.Copy() };
	}

	public void Update(Image image)
	{
		// Godot also rejects an image whose mipmaps differ from the texture's; this stub does not.
		if (image is null) GD.EngineError("Invalid image");
		else if (Kept is null) GD.EngineError("Texture is not initialized.");
		else if (image.GetWidth() != Kept.GetWidth() || image.GetHeight() != Kept.GetHeight())
			GD.EngineError("The new image dimensions must match the texture size.");
		else if (image.GetFormat() != Kept.GetFormat()) GD.EngineError("The new image format must match the texture's image format.");
		else Kept = image.Copy();
	}
}
