namespace Godot;

public partial class TabContainer : Container
{
	public TabContainer() { }
}
