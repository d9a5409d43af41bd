// Engine stand-in: Godot's Texture2DArray (an array of same-sized layers, kept by ImageTextureLayered).
namespace Godot;

public partial class Texture2DArray : ImageTextureLayered
{
	public Texture2DArray() { }
}
