namespace Godot;

public partial class Label : Control
{
	public string Text { get; set; }
	public TextServer.AutowrapMode AutowrapMode { get; set; }
	public bool ClipText { get; set; }
	public HorizontalAlignment HorizontalAlignment { get; set; }
	public int MaxLinesVisible { get; set; }
	public Label() { }
}
