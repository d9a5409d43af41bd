namespace Godot;

public interface IAwaiter<out TResult> : System.Runtime.CompilerServices.INotifyCompletion
{
	bool IsCompleted { get; }
	TResult GetResult();
}
