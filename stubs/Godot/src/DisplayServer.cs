// Engine stand-in: Godot's DisplayServer (keeps the window and vsync modes and prints a change of window mode; there is no screen).
namespace Godot;

public static partial class DisplayServer
{
	private static WindowMode _mode = WindowMode.Windowed;
	internal static VSyncMode Vsync { get; private set; } = VSyncMode.Enabled;

	public static DisplayServer.WindowMode WindowGetMode(int windowId = 0) => _mode;
	public static void WindowSetMode(DisplayServer.WindowMode mode, int windowId = 0)
	{
		if (mode != _mode) Console.WriteLine($"Window mode: {mode}");
		_mode = mode;
	}
	public static void WindowSetVsyncMode(DisplayServer.VSyncMode vsyncMode, int windowId = 0) => Vsync = vsyncMode;

	public enum VSyncMode
	{
		Disabled = 0,
		Enabled = 1,
	}

	public enum WindowMode
	{
		Windowed = 0,
		Fullscreen = 3,
		ExclusiveFullscreen = 4,
	}
}
