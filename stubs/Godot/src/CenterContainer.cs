// Engine stand-in: Godot's CenterContainer (each child at its minimum size, in the middle).
namespace Godot;

public partial class CenterContainer : Container
{
	public CenterContainer() { }

	internal override void Sort()
	{
		foreach (var child in Shown)
		{
			Vector2 min = child.GetCombinedMinimumSize();
			Vector2 at = (Size - min) / 2;
			child.Place(new Rect2(MathF.Floor(at.X), MathF.Floor(at.Y), min.X, min.Y));
		}
	}
}
