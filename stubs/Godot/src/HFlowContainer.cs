namespace Godot;

public partial class HFlowContainer : FlowContainer
{
	public HFlowContainer() { }
}
