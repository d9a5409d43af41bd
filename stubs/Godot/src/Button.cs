// Engine stand-in: Godot's Button (its text, printed when the program quits).
namespace Godot;

public partial class Button : BaseButton
{
	public string Text { get; set; } = "";
	public HorizontalAlignment Alignment { get; set; }
	public Texture2D Icon { get; set; }
	public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
	public Button() { }

	internal override Vector2 ContentMinimumSize()
	{
		Vector2 text = TextOverrunBehavior != 0 ? new Vector2(0, TextSize("").Y) : TextSize(Text);
		return new Vector2(text.X + 16, text.Y + 8);
	}
}
