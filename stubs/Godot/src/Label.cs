// Engine stand-in: Godot's Label (its text, printed when the program quits; ignores the mouse).
namespace Godot;

public partial class Label : Control
{
	public string Text { get; set; } = "";
	public TextServer.AutowrapMode AutowrapMode { get; set; }
	public bool ClipText { get; set; }
	public HorizontalAlignment HorizontalAlignment { get; set; }
	public int MaxLinesVisible { get; set; } = -1;
	public Label() => MouseFilter = MouseFilterEnum.Ignore;

	internal override Vector2 ContentMinimumSize() => AutowrapMode != 0 || ClipText ? new Vector2(0, TextSize("").Y) : TextSize(Text);
}
