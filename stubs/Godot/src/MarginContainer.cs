// Engine stand-in: Godot's MarginContainer (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class MarginContainer : Container
{
	public MarginContainer() { }
}
