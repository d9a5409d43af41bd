// Engine stand-in: Godot's Rid value type, an opaque handle to a server-side resource (nothing to compute here).
namespace Godot;

public partial struct Rid
{
}
