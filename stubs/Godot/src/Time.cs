namespace Godot;

public static partial class Time
{
	public static ulong GetTicksMsec() => throw new System.NotImplementedException();
}
