// Engine stand-in: Godot's TextureRect (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class TextureRect : Control
{
	public Texture2D Texture { get; set; }
	public TextureRect.ExpandModeEnum ExpandMode { get; set; }
	public TextureRect.StretchModeEnum StretchMode { get; set; }
	public TextureRect() { }
	public enum ExpandModeEnum
	{
		IgnoreSize = 1,
	}
	public enum StretchModeEnum
	{
		KeepAspectCentered = 5,
	}
}
