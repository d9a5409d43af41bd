// Engine stand-in: Godot's Callable (a C# action; CallDeferred runs it at the end of the frame).
namespace Godot;

public readonly partial struct Callable
{
	private readonly Action _action;

	private Callable(Action action) => _action = action;

	public void CallDeferred(params Variant[] args) => EngineLoop.Defer(_action);

	public static Callable From(System.Action action) => new(action);
}
