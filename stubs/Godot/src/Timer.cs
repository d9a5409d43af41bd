// Engine stand-in: Godot's Timer (counts down each frame once started, raises Timeout and starts again).
namespace Godot;

public partial class Timer : Node
{
	private double _left = -1;

	public bool Autostart { get; set; }
	public double WaitTime { get; set; } = 1;
	public Timer() { }
	public event System.Action Timeout;

	internal override void EnteredTree()
	{
		if (Autostart && _left < 0) _left = WaitTime;
	}

	internal void Count(double delta)
	{
		if (_left < 0) return;
		_left -= delta;
		if (_left > 0) return;
		_left += WaitTime;
		Timeout?.Invoke();
	}
}
