namespace Godot;

public partial class CenterContainer : Container
{
	public CenterContainer() { }
}
