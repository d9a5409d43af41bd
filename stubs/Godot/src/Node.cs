// Engine stand-in: Godot's Node (the scene tree: children, entering and leaving the tree, _Ready, _Process, input callbacks).
namespace Godot;

using Godot.Collections;

public partial class Node : GodotObject
{
	private readonly List<Node> _children = new();
	private bool _readied;

	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _ExitTree() { }
	public virtual void _UnhandledInput(InputEvent @event) { }
	public virtual void _UnhandledKeyInput(InputEvent @event) { }

	public StringName Name { get; set; }
	public Node() { }

	internal Node Parent { get; private set; }
	internal IReadOnlyList<Node> Children => _children;
	internal SceneTree Tree { get; private set; }
	internal bool QueuedForDeletion { get; set; }

	public void AddChild(Node node, bool forceReadableName = false, Node.InternalMode @internal = (Node.InternalMode)0)
	{
		// Godot prints an error and leaves the node where it is; this stub throws.
		if (node.Parent is not null)
			throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node.Parent.Name}'.");
		// Sibling names are not made unique here as Godot makes them, so two children can share a
		// name.
		node.Name ??= node.GetType().Name;
		node.Parent = this;
		_children.Add(node);
		ChildAdded(node);
		if (Tree is not null) node.Enter(Tree);
	}

	/// A container's hook: a child was just added.
	internal virtual void ChildAdded(Node child) { }

	/// Entering runs top-down, each node ready after its children, once.
	internal void Enter(SceneTree tree)
	{
		Tree = tree;
		EnteredTree();
		tree.Added(this);
		foreach (var child in _children.ToArray())
			if (child.Parent == this && child.Tree is null) child.Enter(tree);
		if (!_readied && Tree is not null)
		{
			_readied = true;
			EngineLoop.Call(_Ready);
		}
	}

	internal virtual void EnteredTree() { }

	/// Leaving runs children first, as Godot's _ExitTree does.
	internal void Exit()
	{
		for (int i = _children.Count - 1; i >= 0; i--)
			if (i < _children.Count && _children[i].Tree is not null) _children[i].Exit();
		EngineLoop.Call(_ExitTree);
		Tree = null;
	}

	public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
	{
		var found = new Array<Node>();
		var match = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(pattern)
			.Replace("\\*", ".*").Replace("\\?", ".") + "$");
		foreach (var child in _children)
		{
			if (match.IsMatch(child.Name.ToString()) && (type is "" || IsOfClass(child, type))) found.Add(child);
			if (recursive) foreach (var below in child.FindChildren(pattern, type, true, owned)) found.Add(below);
		}
		return found;
	}

	private static bool IsOfClass(Node node, string type)
	{
		for (var t = node.GetType(); t is not null; t = t.BaseType)
			if (t.Name == type) return true;
		return false;
	}

	public T GetChild<T>(int idx, bool includeInternal = false) where T : class => GetChild(idx, includeInternal) as T;

	/// <summary>
	/// An index out of range throws here; Godot reports an error and gives null.
	/// </summary>
	public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];

	public int GetChildCount(bool includeInternal = false) => _children.Count;

	public Array<Node> GetChildren(bool includeInternal = false)
	{
		var children = new Array<Node>();
		foreach (var child in _children) children.Add(child);
		return children;
	}

	public int GetIndex(bool includeInternal = false) => Parent?._children.IndexOf(this) ?? -1;

	public SceneTree GetTree() => Tree;

	public Viewport GetViewport()
	{
		for (var node = Parent; node is not null; node = node.Parent)
			if (node is Viewport viewport) return viewport;
		return this as Viewport;
	}

	public void MoveChild(Node childNode, int toIndex)
	{
		_children.Remove(childNode);
		_children.Insert(toIndex < 0 ? _children.Count + 1 + toIndex : Math.Min(toIndex, _children.Count), childNode);
	}

	public void QueueFree()
	{
		if (QueuedForDeletion) return;
		QueuedForDeletion = true;
		EngineLoop.Defer(() => Parent?.RemoveChild(this));
	}

	public void RemoveChild(Node node)
	{
		// Godot reports an error for a node that is not its child; this stub returns quietly.
		if (node.Parent != this) return;
		_children.Remove(node);
		node.Parent = null;
		if (node.Tree is not null) node.Exit();
	}

	public enum InternalMode
	{
		Disabled = 0,
	}

	public partial class SignalName
	{
	}
}
