// Engine stand-in: Godot's InputEvent (an input event's fields, as the client makes and reads them).
namespace Godot;

public partial class InputEvent : Resource
{
}
