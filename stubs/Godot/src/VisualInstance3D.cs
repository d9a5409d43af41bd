// Engine stand-in: Godot's VisualInstance3D (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class VisualInstance3D : Node3D
{
}
