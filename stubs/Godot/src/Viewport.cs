namespace Godot;

public partial class Viewport : Node
{
	public Transform2D GetCanvasTransform() => throw new System.NotImplementedException();
	public Vector2 GetMousePosition() => throw new System.NotImplementedException();
	public ViewportTexture GetTexture() => throw new System.NotImplementedException();
	public Rect2 GetVisibleRect() => throw new System.NotImplementedException();
	public void SetInputAsHandled() => throw new System.NotImplementedException();
	public void WarpMouse(Vector2 position) => throw new System.NotImplementedException();
}
