// Engine stand-in: Godot's BaseMaterial3D (keeps its textures; shades nothing).
namespace Godot;

public partial class BaseMaterial3D : Material
{
	public Texture2D AlbedoTexture { get; set; }
	public Texture2D NormalTexture { get; set; }
}
