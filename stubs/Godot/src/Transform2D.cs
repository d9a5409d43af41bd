// Engine stand-in: Godot's Transform2D value type (columns X, Y and an Origin), computed for real (the client's math).
namespace Godot;

public partial struct Transform2D
{
	public static Transform2D Identity => new(new Vector2(1f, 0f), new Vector2(0f, 1f), Vector2.Zero);
	public Vector2 X;
	public Vector2 Y;
	public Vector2 Origin;
	public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }
	// The inverse of the 2x2 part by its determinant; the origin is carried back through it.
	public Transform2D AffineInverse()
	{
		float inverseDeterminant = 1f / (X.X * Y.Y - X.Y * Y.X);
		var inverse = new Transform2D(new Vector2(Y.Y, -X.Y) * inverseDeterminant, new Vector2(-Y.X, X.X) * inverseDeterminant, Vector2.Zero);
		inverse.Origin = inverse * -Origin;
		return inverse;
	}
	// The bounds of the four transformed corners.
	public static Rect2 operator *(Transform2D transform, Rect2 rect)
	{
		Vector2 corner = transform * rect.Position;
		Vector2 across = transform.X * rect.Size.X, down = transform.Y * rect.Size.Y;
		return new Rect2(corner, Vector2.Zero).Expand(corner + across).Expand(corner + down).Expand(corner + across + down);
	}
	public static Vector2 operator *(Transform2D transform, Vector2 vector) =>
		transform.X * vector.X + transform.Y * vector.Y + transform.Origin;
}
