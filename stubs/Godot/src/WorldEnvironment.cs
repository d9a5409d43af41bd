namespace Godot;

public partial class WorldEnvironment : Node
{
	public Environment Environment { get; set; }
	public WorldEnvironment() { }
}
