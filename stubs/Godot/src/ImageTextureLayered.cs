namespace Godot;

using Godot.Collections;

public partial class ImageTextureLayered : TextureLayered
{
	public Error CreateFromImages(Array<Image> images) => throw new System.NotImplementedException();
}
