namespace Godot;

public partial class GodotObject
{
	public Error EmitSignal(StringName signal, params Variant[] args) => throw new System.NotImplementedException();
	public SignalAwaiter ToSignal(GodotObject source, StringName signal) => throw new System.NotImplementedException();
	public partial class SignalName
	{
	}
}
