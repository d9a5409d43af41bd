// Engine stand-in: Godot's CheckButton (a toggle button, as Godot makes it; no renderer draws it).
namespace Godot;

public partial class CheckButton : Button
{
	public CheckButton() { ToggleMode = true; }
}
