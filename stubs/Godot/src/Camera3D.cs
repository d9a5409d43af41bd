namespace Godot;

public partial class Camera3D : Node3D
{
	public float Far { get; set; }
	public float Fov { get; set; }
	public float Near { get; set; }
	public Camera3D() { }
	public bool IsPositionBehind(Vector3 worldPoint) => throw new System.NotImplementedException();
	public void MakeCurrent() => throw new System.NotImplementedException();
	public Vector3 ProjectRayNormal(Vector2 screenPoint) => throw new System.NotImplementedException();
	public Vector3 ProjectRayOrigin(Vector2 screenPoint) => throw new System.NotImplementedException();
	public Vector2 UnprojectPosition(Vector3 worldPoint) => throw new System.NotImplementedException();
}
