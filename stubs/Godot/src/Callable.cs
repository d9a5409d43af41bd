namespace Godot;

public partial struct Callable
{
	public void CallDeferred(params Variant[] args) => throw new System.NotImplementedException();
	public static Callable From(System.Action action) => throw new System.NotImplementedException();
}
