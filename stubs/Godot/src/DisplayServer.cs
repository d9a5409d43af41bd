namespace Godot;

public static partial class DisplayServer
{
	public static DisplayServer.WindowMode WindowGetMode(int windowId = 0) => throw new System.NotImplementedException();
	public static void WindowSetMode(DisplayServer.WindowMode mode, int windowId = 0) => throw new System.NotImplementedException();
	public static void WindowSetVsyncMode(DisplayServer.VSyncMode vsyncMode, int windowId = 0) => throw new System.NotImplementedException();
	public enum VSyncMode
	{
		Disabled = 0,
	}
	public enum WindowMode
	{
		Windowed = 0,
		Fullscreen = 3,
		ExclusiveFullscreen = 4,
	}
}
