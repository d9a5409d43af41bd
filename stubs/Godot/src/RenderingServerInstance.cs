namespace Godot;

public partial class RenderingServerInstance : GodotObject
{
}
