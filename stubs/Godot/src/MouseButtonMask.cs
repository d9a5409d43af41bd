namespace Godot;

public enum MouseButtonMask : long
{
	Left = 1,
}
