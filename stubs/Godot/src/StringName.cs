namespace Godot;

public partial class StringName
{
	public static implicit operator StringName(string from) => throw new System.NotImplementedException();
}
