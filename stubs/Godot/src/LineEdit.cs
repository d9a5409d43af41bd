namespace Godot;

public partial class LineEdit : Control
{
	public string Text { get; set; }
	public string PlaceholderText { get; set; }
	public LineEdit() { }
}
