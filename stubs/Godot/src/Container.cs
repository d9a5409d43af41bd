namespace Godot;

public partial class Container : Control
{
}
