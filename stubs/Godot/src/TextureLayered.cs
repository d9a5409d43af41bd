// Engine stand-in: Godot's TextureLayered (the base of textures made of layers).
namespace Godot;

public partial class TextureLayered : Texture
{
}
