// Engine stand-in: Godot's GeometryInstance3D (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class GeometryInstance3D : VisualInstance3D
{
	public GeometryInstance3D.ShadowCastingSetting CastShadow { get; set; }
	public float ExtraCullMargin { get; set; }
	public Material MaterialOverride { get; set; }
	public enum ShadowCastingSetting
	{
		Off = 0,
		On = 1,
	}
}
