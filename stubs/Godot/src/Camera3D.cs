// Engine stand-in: Godot's Camera3D (a real perspective projection from its global transform, vertical fov, near plane and the window size).
namespace Godot;

public partial class Camera3D : Node3D
{
	public float Far { get; set; } = 4000;
	public float Fov { get; set; } = 75;
	public float Near { get; set; } = 0.05f;
	public Camera3D() { }

	private Vector2 Screen => GetViewport()?.Extent ?? Viewport.WindowSize;

	/// Half the view's height and width at distance one.
	private (float Width, float Height) HalfExtent()
	{
		float height = MathF.Tan(Fov * MathF.PI / 360f);
		return (height * Screen.X / Screen.Y, height);
	}

	/// In front of the camera means at least the near plane along its view axis (-Z).
	public bool IsPositionBehind(Vector3 worldPoint)
	{
		Transform3D global = GlobalTransform;
		Vector3 ahead = -global.Basis.Z, toPoint = worldPoint - global.Origin;
		return ahead.X * toPoint.X + ahead.Y * toPoint.Y + ahead.Z * toPoint.Z < Near;
	}

	public void MakeCurrent() { }

	public Vector3 ProjectRayNormal(Vector2 screenPoint)
	{
		var (width, height) = HalfExtent();
		Vector2 screen = Screen;
		var local = new Vector3((screenPoint.X / screen.X * 2 - 1) * width, (1 - screenPoint.Y / screen.Y * 2) * height, -1);
		return (GlobalTransform.Basis * local).Normalized();
	}

	public Vector3 ProjectRayOrigin(Vector2 screenPoint) => GlobalTransform.Origin;

	public Vector2 UnprojectPosition(Vector3 worldPoint)
	{
		// The camera's basis is a rotation, so the transposed product takes a point into its space.
		Transform3D global = GlobalTransform;
		Vector3 local = (worldPoint - global.Origin) * global.Basis;
		var (width, height) = HalfExtent();
		Vector2 screen = Screen;
		float depth = -local.Z;
		return new Vector2((local.X / depth / width + 1) / 2 * screen.X, (1 - local.Y / depth / height) / 2 * screen.Y);
	}
}
