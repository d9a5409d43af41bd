namespace Godot;

public partial struct Rect2
{
	public Vector2 End { get; set; }
	public Vector2 Position { get; set; }
	public Vector2 Size { get; set; }
	public Rect2(Vector2 position, Vector2 size) { }
	public Rect2(float x, float y, float width, float height) { }
	public Rect2 Abs() => throw new System.NotImplementedException();
	public bool Encloses(Rect2 b) => throw new System.NotImplementedException();
	public Rect2 Expand(Vector2 to) => throw new System.NotImplementedException();
	public Rect2 Grow(float by) => throw new System.NotImplementedException();
	public bool HasPoint(Vector2 point) => throw new System.NotImplementedException();
}
