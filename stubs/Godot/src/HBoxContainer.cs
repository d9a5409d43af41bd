namespace Godot;

public partial class HBoxContainer : BoxContainer
{
	public HBoxContainer() { }
}
