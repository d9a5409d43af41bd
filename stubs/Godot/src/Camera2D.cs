// Engine stand-in: Godot's Camera2D (the current one sets its viewport's canvas transform).
namespace Godot;

public partial class Camera2D : Node2D
{
	private bool _current;

	public Vector2 Zoom { get; set; } = new Vector2(1, 1);
	public Camera2D() { }

	public void MakeCurrent()
	{
		_current = true;
		if (Tree is not null) GetViewport().Camera = this;
	}

	internal override void EnteredTree()
	{
		base.EnteredTree();
		if (_current) GetViewport().Camera = this;
	}
}
