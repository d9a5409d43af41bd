// Engine stand-in: Godot's GodotObject (signals by name: EmitSignal raises them, ToSignal awaits one).
namespace Godot;

public partial class GodotObject
{
	private Dictionary<string, List<Action<Variant[]>>> _awaiting;

	public Error EmitSignal(StringName signal, params Variant[] args)
	{
		EngineLoop.Call(() => RaiseSignal(signal.ToString(), args));
		if (_awaiting is not null && _awaiting.Remove(signal.ToString(), out var resumes))
			foreach (var resume in resumes) EngineLoop.Call(() => resume(args));
		return Error.Ok;
	}

	/// The signals a class raises as C# events (`pressed` raises `Pressed`).
	internal virtual void RaiseSignal(string signal, Variant[] args) { }

	public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal.ToString());

	internal void Await(string signal, Action<Variant[]> resume)
	{
		_awaiting ??= new();
		if (!_awaiting.TryGetValue(signal, out var list)) _awaiting[signal] = list = new();
		list.Add(resume);
	}

	public partial class SignalName
	{
	}
}
