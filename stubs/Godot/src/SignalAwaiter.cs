// Engine stand-in: Godot's SignalAwaiter (an await that resumes when the object emits the signal).
namespace Godot;

public partial class SignalAwaiter : IAwaiter<Variant[]>
{
	private Variant[] _result;
	private Action _continuation;

	internal SignalAwaiter(GodotObject source, string signal) => source.Await(signal, args =>
	{
		_result = args;
		IsCompleted = true;
		_continuation?.Invoke();
	});

	public bool IsCompleted { get; private set; }

	public Variant[] GetResult() => _result;

	public void OnCompleted(Action continuation)
	{
		if (IsCompleted) continuation();
		else _continuation = continuation;
	}

	public virtual IAwaiter<Variant[]> GetAwaiter() => this;
}
