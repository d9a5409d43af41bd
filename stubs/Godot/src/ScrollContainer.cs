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
