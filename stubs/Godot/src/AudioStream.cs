// Engine stand-in: Godot's AudioStream (the base of sounds; gives its length and plays nothing).
namespace Godot;

public partial class AudioStream : Resource
{
	public double GetLength() => _GetLength();

	/// <summary>The length in seconds, as each kind of stream works it out (Godot's virtual of that name); 0 here.</summary>
	public virtual double _GetLength() => 0;
}
