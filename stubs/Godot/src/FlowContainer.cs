// Engine stand-in: Godot's FlowContainer (children side by side at their minimum sizes, wrapping to a
// new line where the width runs out).
namespace Godot;

public partial class FlowContainer : Container
{
	private float _height;

	internal override Vector2 ContentMinimumSize()
	{
		Vector2 widest = base.ContentMinimumSize();
		return new(widest.X, Math.Max(_height, widest.Y));
	}

	internal override void Sort()
	{
		int gap = Constant("h_separation", 4), lineGap = Constant("v_separation", 4);
		float x = 0, y = 0, line = 0;
		foreach (var child in Shown)
		{
			Vector2 min = child.GetCombinedMinimumSize();
			if (x > 0 && x + min.X > Size.X)
			{
				x = 0;
				y += line + lineGap;
				line = 0;
			}
			child.Place(new Rect2(x, y, min.X, min.Y));
			x += min.X + gap;
			line = Math.Max(line, min.Y);
		}
		_height = y + line;
	}
}
