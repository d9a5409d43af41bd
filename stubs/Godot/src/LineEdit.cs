// Engine stand-in: Godot's LineEdit (its text, printed when the program quits).
namespace Godot;

public partial class LineEdit : Control
{
	public string Text { get; set; } = "";
	public string PlaceholderText { get; set; }
	public LineEdit() { }

	internal override Vector2 ContentMinimumSize() => new(TextSize("M").X * 4, TextSize("").Y);
}
