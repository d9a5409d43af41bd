namespace Godot;

public partial class MarginContainer : Container
{
	public MarginContainer() { }
}
