// Engine stand-in: Godot's MainLoop (a base class).
namespace Godot;

public partial class MainLoop : GodotObject
{
}
