namespace Godot;

public partial class Timer : Node
{
	public bool Autostart { get; set; }
	public double WaitTime { get; set; }
	public Timer() { }
	public event System.Action Timeout;
}
