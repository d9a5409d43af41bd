// Engine stand-in: Godot's HFlowContainer (a FlowContainer that runs left to right).
namespace Godot;

public partial class HFlowContainer : FlowContainer
{
	public HFlowContainer() { }
}
