// Engine stand-in: Godot's IAwaiter<T> (what an awaited signal gives back).
namespace Godot;

public interface IAwaiter<out TResult> : System.Runtime.CompilerServices.INotifyCompletion
{
	bool IsCompleted { get; }
	TResult GetResult();
}
