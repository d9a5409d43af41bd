// Engine stand-in: Godot's Time (milliseconds since the program started, on a monotonic clock).
namespace Godot;

using System.Diagnostics;

public static partial class Time
{
	// The time the process had run before this class was first touched, then a stopwatch from there on.
	private static readonly long StartedBefore = (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
	private static readonly Stopwatch Clock = Stopwatch.StartNew();

	public static ulong GetTicksMsec() => (ulong)Math.Max(0, StartedBefore + Clock.ElapsedMilliseconds);
}
