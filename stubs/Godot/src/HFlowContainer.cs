// Engine stand-in: Godot's HFlowContainer (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class HFlowContainer : FlowContainer
{
	public HFlowContainer() { }
}
