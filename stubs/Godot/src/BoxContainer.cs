// Engine stand-in: Godot's BoxContainer (its minimum size stacks its children, 4 pixels apart unless overridden).
namespace Godot;

public partial class BoxContainer : Container
{
	public BoxContainer.AlignmentMode Alignment { get; set; }

	internal override Vector2 ContentMinimumSize()
	{
		bool vertical = this is VBoxContainer;
		int gap = ConstantOverrides.TryGetValue("separation", out int own) ? own : 4;
		float along = 0, across = 0;
		int shown = 0;
		foreach (var child in Children)
			if (child is Control { Visible: true } control)
			{
				Vector2 size = control.GetCombinedMinimumSize();
				along += vertical ? size.Y : size.X;
				across = Math.Max(across, vertical ? size.X : size.Y);
				shown++;
			}
		along += Math.Max(0, shown - 1) * gap;
		return vertical ? new Vector2(across, along) : new Vector2(along, across);
	}

	/// Children one after another at their minimum sizes; those that expand share what is left, or the
	/// alignment places the row when none does.
	internal override void Sort()
	{
		bool vertical = this is VBoxContainer;
		int gap = Constant("separation", 4);
		var shown = Shown.ToList();
		float Along(Vector2 size) => vertical ? size.Y : size.X;
		bool Expands(Control child) => ((vertical ? child.SizeFlagsVertical : child.SizeFlagsHorizontal) & SizeFlags.Expand) != 0;
		float spare = Along(Size) - Along(ContentMinimumSize());
		int expanding = shown.Count(Expands);
		float at = expanding > 0 || spare <= 0 ? 0 : Alignment == AlignmentMode.Center ? spare / 2 : Alignment == AlignmentMode.End ? spare : 0;
		foreach (var child in shown)
		{
			float length = Along(child.GetCombinedMinimumSize()) + (Expands(child) && spare > 0 ? spare / expanding : 0);
			Fit(child, vertical ? new Rect2(0, at, Size.X, length) : new Rect2(at, 0, length, Size.Y));
			at += length + gap;
		}
	}

	public enum AlignmentMode
	{
		Begin = 0,
		Center = 1,
		End = 2,
	}
}
