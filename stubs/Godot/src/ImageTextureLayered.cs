// Engine stand-in: Godot's ImageTextureLayered (keeps a copy of each layer's image).
namespace Godot;

using Godot.Collections;

public partial class ImageTextureLayered : TextureLayered
{
	/// <summary>The layers, in order.</summary>
	internal Image[] Layers = [];

	// As Godot: at least one image, every one of them there, of one size and one format.
	public Error CreateFromImages(Array<Image> images)
	{
		var layers = images?.ToArray() ?? [];
		if (layers.Length == 0) { GD.EngineError("No images were given."); return Error.InvalidParameter; }
		if (layers.Any(image => image is null || image.IsEmpty())) { GD.EngineError("An image is null or empty."); return Error.InvalidParameter; }
		if (layers.Any(image => image.GetWidth() != layers[0].GetWidth() || image.GetHeight() != layers[0].GetHeight()))
		{
			GD.EngineError("All images must share the same width and height.");
			return Error.InvalidParameter;
		}
		if (layers.Any(image => image.GetFormat() != layers[0].GetFormat()))
		{
			GD.EngineError("All images must share the same format.");
			return Error.InvalidParameter;
		}
		Layers = layers.Select(image => image.Copy()).ToArray();
		return Error.Ok;
	}
}
