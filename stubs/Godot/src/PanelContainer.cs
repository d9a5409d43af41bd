// Engine stand-in: Godot's PanelContainer (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class PanelContainer : Container
{
	public PanelContainer() { }
}
