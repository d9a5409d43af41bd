namespace Godot;

public partial class BaseMaterial3D : Material
{
	public Texture2D AlbedoTexture { get; set; }
	public Texture2D NormalTexture { get; set; }
}
