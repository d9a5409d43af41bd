// Engine stand-in: Godot's CenterContainer (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class CenterContainer : Container
{
	public CenterContainer() { }
}
