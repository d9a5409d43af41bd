namespace Godot;

public partial class Button : BaseButton
{
	public string Text { get; set; }
	public HorizontalAlignment Alignment { get; set; }
	public Texture2D Icon { get; set; }
	public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
	public Button() { }
}
