namespace Godot;

public partial struct Transform2D
{
	public static Transform2D Identity { get; set; }
	public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { }
	public Transform2D AffineInverse() => throw new System.NotImplementedException();
	public static Rect2 operator *(Transform2D transform, Rect2 rect) => throw new System.NotImplementedException();
	public static Vector2 operator *(Transform2D transform, Vector2 vector) => throw new System.NotImplementedException();
}
