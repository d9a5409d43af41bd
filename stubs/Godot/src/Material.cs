// Engine stand-in: Godot's Material (keeps its settings; shades nothing).
namespace Godot;

public partial class Material : Resource
{
	public int RenderPriority { get; set; }
}
