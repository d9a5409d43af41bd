// Engine stand-in: Godot's TabContainer (each child is a tab; the first one is shown, the others hidden).
namespace Godot;

public partial class TabContainer : Container
{
	public TabContainer() { }

	internal override void ChildAdded(Node child)
	{
		if (child is Control control) control.Visible = Children.OfType<Control>().First() == control;
	}
}
