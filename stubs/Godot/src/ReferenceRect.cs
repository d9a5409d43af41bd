namespace Godot;

public partial class ReferenceRect : Control
{
	public Color BorderColor { get; set; }
	public float BorderWidth { get; set; }
	public bool EditorOnly { get; set; }
	public ReferenceRect() { }
}
