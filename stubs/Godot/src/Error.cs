namespace Godot;

public enum Error
{
	Ok = 0,
}
