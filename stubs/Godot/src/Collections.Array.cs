// Engine stand-in: Godot's Collections.Array (a list of Variants).
namespace Godot.Collections;

public partial class Array
{
	/// <summary>The elements, in order.</summary>
	internal readonly List<Variant> Items = [];

	public Variant this[int index] { get => Items[index]; set => Items[index] = value; }
	public Array() { }

	// Added elements are nil; a negative size is refused, as Godot refuses it.
	public Error Resize(int newSize)
	{
		if (newSize < 0) return Error.InvalidParameter;
		if (newSize < Items.Count) Items.RemoveRange(newSize, Items.Count - newSize);
		else Items.AddRange(Enumerable.Repeat(default(Variant), newSize - Items.Count));
		return Error.Ok;
	}
}
