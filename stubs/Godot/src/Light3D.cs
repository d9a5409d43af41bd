// Engine stand-in: Godot's Light3D (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class Light3D : VisualInstance3D
{
	public float LightEnergy { get; set; }
	public float ShadowBias { get; set; }
	public bool ShadowEnabled { get; set; }
	public float ShadowNormalBias { get; set; }
	public float ShadowOpacity { get; set; }
}
