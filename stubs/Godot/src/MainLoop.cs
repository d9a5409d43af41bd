namespace Godot;

public partial class MainLoop : GodotObject
{
}
