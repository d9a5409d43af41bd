// Engine stand-in: Godot's FlowContainer (a base class).
namespace Godot;

public partial class FlowContainer : Container
{
}
