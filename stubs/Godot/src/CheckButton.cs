// Engine stand-in: Godot's CheckButton (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class CheckButton : Button
{
	public CheckButton() { }
}
