namespace Godot;

public partial class VBoxContainer : BoxContainer
{
	public VBoxContainer() { }
}
