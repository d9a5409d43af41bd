// Engine stand-in: Godot's MarginContainer (its children inside its margin_* constants).
namespace Godot;

public partial class MarginContainer : Container
{
	public MarginContainer() { }

	private (int Left, int Top, int Right, int Bottom) Margins =>
		(Constant("margin_left", 0), Constant("margin_top", 0), Constant("margin_right", 0), Constant("margin_bottom", 0));

	internal override Vector2 ContentMinimumSize()
	{
		var (left, top, right, bottom) = Margins;
		return base.ContentMinimumSize() + new Vector2(left + right, top + bottom);
	}

	internal override void Sort()
	{
		var (left, top, right, bottom) = Margins;
		foreach (var child in Shown) Fit(child, new Rect2(left, top, Size.X - left - right, Size.Y - top - bottom));
	}
}
