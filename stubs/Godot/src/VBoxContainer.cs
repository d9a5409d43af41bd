// Engine stand-in: Godot's VBoxContainer (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class VBoxContainer : BoxContainer
{
	public VBoxContainer() { }
}
