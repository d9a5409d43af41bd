namespace Godot;

public partial class CheckButton : Button
{
	public CheckButton() { }
}
