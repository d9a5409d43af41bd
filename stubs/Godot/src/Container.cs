// Engine stand-in: Godot's Container (lays out its shown children in its rectangle, each kind its own way).
namespace Godot;

public partial class Container : Control
{
	internal IEnumerable<Control> Shown => Children.OfType<Control>().Where(child => child.Visible);

	internal int Constant(string name, int fallback) => ConstantOverrides.TryGetValue(name, out int own) ? own : fallback;

	/// The largest of its children's minimum sizes, where each child takes the whole rectangle.
	internal override Vector2 ContentMinimumSize()
	{
		Vector2 most = Vector2.Zero;
		foreach (var child in Shown)
		{
			Vector2 size = child.GetCombinedMinimumSize();
			most = new Vector2(Math.Max(most.X, size.X), Math.Max(most.Y, size.Y));
		}
		return most;
	}

	/// Each child over the whole rectangle.
	internal virtual void Sort()
	{
		foreach (var child in Shown) Fit(child, new Rect2(Vector2.Zero, Size));
	}

	/// A child in its cell: filling it, or at its minimum size where its size flags shrink it.
	internal static void Fit(Control child, Rect2 cell)
	{
		Vector2 min = child.GetCombinedMinimumSize();
		var (x, width) = Within(cell.Position.X, cell.Size.X, min.X, child.SizeFlagsHorizontal);
		var (y, height) = Within(cell.Position.Y, cell.Size.Y, min.Y, child.SizeFlagsVertical);
		child.Place(new Rect2(x, y, width, height));
	}

	private static (float, float) Within(float start, float room, float min, SizeFlags flags)
	{
		if ((flags & SizeFlags.Fill) != 0) return (start, room);
		if ((flags & SizeFlags.ShrinkCenter) != 0) return (start + (room - min) / 2, min);
		return (flags & SizeFlags.ShrinkEnd) != 0 ? (start + room - min, min) : (start, min);
	}
}
