// Engine stand-in: Godot's SceneTree (the root window, NodeAdded, Quit).
namespace Godot;

public partial class SceneTree : MainLoop
{
	internal SceneTree(Window root) => Root = root;

	internal Window Root { get; }

	/// The exit code once Quit was called; the loop ends after that frame.
	internal int? ExitCode { get; private set; }

	public event SceneTree.NodeAddedEventHandler NodeAdded;

	internal void Added(Node node) => NodeAdded?.Invoke(node);

	public void Quit(int exitCode = 0) => ExitCode ??= exitCode;

	public delegate void NodeAddedEventHandler(Node node);
}
