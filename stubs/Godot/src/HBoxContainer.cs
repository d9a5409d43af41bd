// Engine stand-in: Godot's HBoxContainer (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class HBoxContainer : BoxContainer
{
	public HBoxContainer() { }
}
