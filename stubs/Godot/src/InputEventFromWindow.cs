// Engine stand-in: Godot's InputEventFromWindow (an input event's fields, as the client makes and reads them).
namespace Godot;

public partial class InputEventFromWindow : InputEvent
{
}
