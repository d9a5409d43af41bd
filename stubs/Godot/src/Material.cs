namespace Godot;

public partial class Material : Resource
{
	public int RenderPriority { get; set; }
}
