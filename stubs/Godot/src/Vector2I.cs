// Engine stand-in: Godot's Vector2I value type; the client only names it (an optional popup size), so it holds nothing.
namespace Godot;

public partial struct Vector2I
{
}
