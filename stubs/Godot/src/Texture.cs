// Engine stand-in: Godot's Texture (the base of all textures; holds nothing itself).
namespace Godot;

public partial class Texture : Resource
{
}
