namespace Godot;

public partial class SignalAwaiter
{
	public virtual IAwaiter<Variant[]> GetAwaiter() => throw new System.NotImplementedException();
}
