namespace Godot;

public partial class CheckBox : Button
{
	public CheckBox() { }
}
