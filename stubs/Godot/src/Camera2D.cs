namespace Godot;

public partial class Camera2D : Node2D
{
	public Vector2 Zoom { get; set; }
	public Camera2D() { }
	public void MakeCurrent() => throw new System.NotImplementedException();
}
