// Engine stand-in: Godot's TabContainer (each child is a tab; the first one is shown, the others hidden).
namespace Godot;

public partial class TabContainer : Container
{
	public TabContainer() { }

	/// The tab bar's height above the tabs.
	private const float Bar = 31;

	internal override Vector2 ContentMinimumSize() => base.ContentMinimumSize() + new Vector2(0, Bar);

	internal override void Sort()
	{
		foreach (var child in Shown) Fit(child, new Rect2(0, Bar, Size.X, Size.Y - Bar));
	}

	internal override void ChildAdded(Node child)
	{
		if (child is Control control) control.Visible = Children.OfType<Control>().First() == control;
	}
}
