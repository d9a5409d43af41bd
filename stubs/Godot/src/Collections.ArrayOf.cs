namespace Godot.Collections;

public partial class Array<T> : IEnumerable<T>
{
	public Array() { }
	public virtual void Add(T item) => throw new System.NotImplementedException();
	public virtual IEnumerator<T> GetEnumerator() => throw new System.NotImplementedException();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
