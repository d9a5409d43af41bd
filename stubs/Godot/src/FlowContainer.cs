namespace Godot;

public partial class FlowContainer : Container
{
}
