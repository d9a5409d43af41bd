// Engine stand-in: Godot's Rect2 value type (a 2D box by corner and size), computed for real (the client's math).
namespace Godot;

public partial struct Rect2
{
	public Vector2 End { get => Position + Size; set => Size = value - Position; }
	public Vector2 Position { get; set; }
	public Vector2 Size { get; set; }
	public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
	public Rect2(float x, float y, float width, float height) { Position = new Vector2(x, y); Size = new Vector2(width, height); }
	// The same area with the corner moved so that the size is not negative.
	public Rect2 Abs() => new(new Vector2(Position.X + Mathf.Min(Size.X, 0f), Position.Y + Mathf.Min(Size.Y, 0f)),
		new Vector2(Mathf.Abs(Size.X), Mathf.Abs(Size.Y)));
	public bool Encloses(Rect2 b) => b.Position.X >= Position.X && b.Position.Y >= Position.Y
		&& b.End.X <= End.X && b.End.Y <= End.Y;
	// The smallest box holding this one and the point.
	public Rect2 Expand(Vector2 to)
	{
		var begin = new Vector2(Mathf.Min(Position.X, to.X), Mathf.Min(Position.Y, to.Y));
		var end = new Vector2(Mathf.Max(End.X, to.X), Mathf.Max(End.Y, to.Y));
		return new Rect2(begin, end - begin);
	}
	public Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by * 2f, by * 2f));
	// Inside counts the near edges and not the far ones.
	public bool HasPoint(Vector2 point) => point.X >= Position.X && point.Y >= Position.Y
		&& point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
}
