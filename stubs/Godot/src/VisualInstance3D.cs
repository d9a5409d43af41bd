namespace Godot;

public partial class VisualInstance3D : Node3D
{
}
