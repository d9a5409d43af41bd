namespace Godot;

public partial class RefCounted : GodotObject
{
}
