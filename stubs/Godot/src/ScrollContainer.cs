// Engine stand-in: Godot's ScrollContainer (its child at full size, scrolled to the start; it needs only
// the width of a child that can't scroll sideways).
namespace Godot;

public partial class ScrollContainer : Container
{
	public ScrollContainer.ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
	public ScrollContainer() { }

	internal override Vector2 ContentMinimumSize() =>
		new(HorizontalScrollMode == ScrollMode.Disabled ? base.ContentMinimumSize().X : 0, 0);

	internal override void Sort()
	{
		foreach (var child in Shown)
		{
			Vector2 min = child.GetCombinedMinimumSize();
			child.Place(new Rect2(0, 0, HorizontalScrollMode == ScrollMode.Disabled ? Size.X : Math.Max(Size.X, min.X), Math.Max(Size.Y, min.Y)));
		}
	}

	public enum ScrollMode
	{
		Disabled = 0,
		Auto = 1,
	}
}
