// Engine stand-in: Godot's ScrollContainer (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class ScrollContainer : Container
{
	public ScrollContainer.ScrollMode HorizontalScrollMode { get; set; }
	public ScrollContainer() { }
	public enum ScrollMode
	{
		Disabled = 0,
	}
}
