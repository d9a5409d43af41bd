// Engine stand-in: Godot's Window (the root window, and dialogs that stay hidden until popped up).
namespace Godot;

public partial class Window : Viewport
{
	public Window() => Visible = this is not AcceptDialog;

	public bool Visible { get; set; }
	public string Title { get; set; }
	public void PopupCentered(Nullable<Vector2I> minsize = default) => Visible = true;
}
