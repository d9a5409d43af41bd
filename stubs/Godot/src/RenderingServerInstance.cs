// Engine stand-in: Godot's RenderingServerInstance (a base class).
namespace Godot;

public partial class RenderingServerInstance : GodotObject
{
}
