namespace Godot;

public partial class Window : Viewport
{
	public bool Visible { get; set; }
	public string Title { get; set; }
	public void PopupCentered(Nullable<Vector2I> minsize = default) => throw new System.NotImplementedException();
}
