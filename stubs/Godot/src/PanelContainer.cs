namespace Godot;

public partial class PanelContainer : Container
{
	public PanelContainer() { }
}
