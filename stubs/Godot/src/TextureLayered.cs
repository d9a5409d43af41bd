namespace Godot;

public partial class TextureLayered : Texture
{
}
