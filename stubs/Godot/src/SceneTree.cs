namespace Godot;

public partial class SceneTree : MainLoop
{
	public event SceneTree.NodeAddedEventHandler NodeAdded;
	public void Quit(int exitCode = 0) => throw new System.NotImplementedException();
	public delegate void NodeAddedEventHandler(Node node);
}
