// Engine stand-in: Godot's TextServer (only its enums; no text is shaped here).
namespace Godot;

public partial class TextServer : RefCounted
{
	public enum AutowrapMode
	{
		WordSmart = 3,
	}
	public enum Direction
	{
	}
	public enum JustificationFlag : long
	{
	}
	public enum Orientation
	{
	}
	public enum OverrunBehavior
	{
		TrimEllipsis = 3,
	}
}
