namespace Godot;

public partial class AudioStream : Resource
{
	public double GetLength() => throw new System.NotImplementedException();
}
