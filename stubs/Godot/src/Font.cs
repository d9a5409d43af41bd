// Engine stand-in: Godot's Font (a font handle; no glyphs are drawn here).
namespace Godot;

public partial class Font : Resource
{
}
