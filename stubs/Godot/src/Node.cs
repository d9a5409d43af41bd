namespace Godot;

using Godot.Collections;

public partial class Node : GodotObject
{
	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _ExitTree() { }
	public virtual void _UnhandledInput(InputEvent @event) { }
	public virtual void _UnhandledKeyInput(InputEvent @event) { }
	public StringName Name { get; set; }
	public Node() { }
	public void AddChild(Node node, bool forceReadableName = false, Node.InternalMode @internal = (Node.InternalMode)0) => throw new System.NotImplementedException();
	public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true) => throw new System.NotImplementedException();
	public T GetChild<T>(int idx, bool includeInternal = false) where T : class => throw new System.NotImplementedException();
	public Node GetChild(int idx, bool includeInternal = false) => throw new System.NotImplementedException();
	public int GetChildCount(bool includeInternal = false) => throw new System.NotImplementedException();
	public Array<Node> GetChildren(bool includeInternal = false) => throw new System.NotImplementedException();
	public int GetIndex(bool includeInternal = false) => throw new System.NotImplementedException();
	public SceneTree GetTree() => throw new System.NotImplementedException();
	public Viewport GetViewport() => throw new System.NotImplementedException();
	public void MoveChild(Node childNode, int toIndex) => throw new System.NotImplementedException();
	public void QueueFree() => throw new System.NotImplementedException();
	public void RemoveChild(Node node) => throw new System.NotImplementedException();
	public enum InternalMode
	{
	}
	public partial class SignalName
	{
	}
}
