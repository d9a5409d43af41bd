// Engine stand-in: Godot's PanelContainer (its children over its whole rectangle; it takes the mouse).
namespace Godot;

public partial class PanelContainer : Container
{
	public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;
}
