// Engine stand-in: Godot's Collections.Array<T> (a typed list).
namespace Godot.Collections;

public partial class Array<T> : IEnumerable<T>
{
	private readonly List<T> _items = [];

	public Array() { }
	public virtual void Add(T item) => _items.Add(item);
	public virtual IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
