namespace Godot;

public partial class Texture2DArray : ImageTextureLayered
{
	public Texture2DArray() { }
}
