namespace Godot;

public partial class Font : Resource
{
}
