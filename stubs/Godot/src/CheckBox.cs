// Engine stand-in: Godot's CheckBox (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class CheckBox : Button
{
	public CheckBox() { }
}
