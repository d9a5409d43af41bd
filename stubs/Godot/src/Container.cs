// Engine stand-in: Godot's Container (a base class).
namespace Godot;

public partial class Container : Control
{
}
