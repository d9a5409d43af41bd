// Engine stand-in: Godot's WorldEnvironment (the node that holds a scene's Environment).
namespace Godot;

public partial class WorldEnvironment : Node
{
	public Environment Environment { get; set; }
	public WorldEnvironment() { }
}
