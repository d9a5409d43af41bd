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

	public enum AlignmentMode
	{
		Begin = 0,
		Center = 1,
		End = 2,
	}
}
