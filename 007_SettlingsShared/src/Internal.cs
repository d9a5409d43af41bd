/*
 * Wraps an array or a List<T> so that callers can read it through the non-generic IList, IList<T>
 * and IReadOnlyList<T> without being able to change it. Every read passes straight to the wrapped
 * store, and every member that would add, remove or overwrite throws NotSupportedException. The
 * view keeps the caller's store itself, not a copy, so changes made through the original show up
 * here at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;

// Read-only list views over an array or a list; every change throws.
internal sealed class ArrayReadOnlyView<T>(T[] items) : IList, IList<T>, IReadOnlyList<T> {
	/// <summary>
	/// The same array the caller passed in, so element writes made elsewhere are visible through
	/// this view.
	/// </summary>
	private readonly T[] _items = items;
	IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
	int ICollection.Count => _items.Length;
	bool ICollection.IsSynchronized => false;
	/// <summary>
	/// Locking on SyncRoot takes the view's own lock, not the array's, so it does not coordinate
	/// with other code holding that array.
	/// </summary>
	object ICollection.SyncRoot => this;
	void ICollection.CopyTo(Array array, int index) => _items.CopyTo(array, index);
	object? IList.this[int index] { get => _items[index]; set => throw new NotSupportedException(); }
	/// <summary>
	/// Reporting both fixed size and read-only tells non-generic callers that neither growing nor
	/// writing elements is allowed.
	/// </summary>
	bool IList.IsFixedSize => true;
	bool IList.IsReadOnly => true;
	int IList.Add(object? value) => throw new NotSupportedException();
	void IList.Clear() => throw new NotSupportedException();
	/// <summary>
	/// Searches go through the array's own IList implementation, which compares by Equals and
	/// returns -1 when nothing matches.
	/// </summary>
	bool IList.Contains(object? value) => ((IList)_items).Contains(value);
	int IList.IndexOf(object? value) => ((IList)_items).IndexOf(value);
	void IList.Insert(int index, object? value) => throw new NotSupportedException();
	void IList.Remove(object? value) => throw new NotSupportedException();
	void IList.RemoveAt(int index) => throw new NotSupportedException();
	IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
	int IReadOnlyCollection<T>.Count => _items.Length;
	T IReadOnlyList<T>.this[int index] => _items[index];
	int ICollection<T>.Count => _items.Length;
	bool ICollection<T>.IsReadOnly => true;
	void ICollection<T>.Add(T item) => throw new NotSupportedException();
	void ICollection<T>.Clear() => throw new NotSupportedException();
	/// <summary>
	/// Uses the default equality comparer for T, so a null item is found when the array holds a
	/// null.
	/// </summary>
	bool ICollection<T>.Contains(T item) => ((ICollection<T>)_items).Contains(item);
	void ICollection<T>.CopyTo(T[] array, int arrayIndex) => ((ICollection<T>)_items).CopyTo(array, arrayIndex);
	bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
	T IList<T>.this[int index] { get => _items[index]; set => throw new NotSupportedException(); }
	int IList<T>.IndexOf(T item) => ((IList<T>)_items).IndexOf(item);
	void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
	void IList<T>.RemoveAt(int index) => throw new NotSupportedException();
}

/// <summary>
/// Wraps the caller's list itself, so items added to or removed from that list change what this
/// view reports.
/// </summary>
internal sealed class ListReadOnlyView<T>(List<T> items) : IList, IList<T>, IReadOnlyList<T> {
	private readonly List<T> _items = items;
	/// <summary>
	/// The enumerators come from the List itself, so changing the list during an enumeration of the
	/// view throws InvalidOperationException.
	/// </summary>
	IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
	int ICollection.Count => _items.Count;
	bool ICollection.IsSynchronized => false;
	object ICollection.SyncRoot => this;
	void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
	object? IList.this[int index] { get => _items[index]; set => throw new NotSupportedException(); }
	bool IList.IsFixedSize => true;
	bool IList.IsReadOnly => true;
	int IList.Add(object? value) => throw new NotSupportedException();
	void IList.Clear() => throw new NotSupportedException();
	bool IList.Contains(object? value) => ((IList)_items).Contains(value);
	int IList.IndexOf(object? value) => ((IList)_items).IndexOf(value);
	void IList.Insert(int index, object? value) => throw new NotSupportedException();
	void IList.Remove(object? value) => throw new NotSupportedException();
	void IList.RemoveAt(int index) => throw new NotSupportedException();
	IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
	int IReadOnlyCollection<T>.Count => _items.Count;
	T IReadOnlyList<T>.this[int index] => _items[index];
	int ICollection<T>.Count => _items.Count;
	bool ICollection<T>.IsReadOnly => true;
	void ICollection<T>.Add(T item) => throw new NotSupportedException();
	void ICollection<T>.Clear() => throw new NotSupportedException();
	bool ICollection<T>.Contains(T item) => _items.Contains(item);
	void ICollection<T>.CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
	bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
	T IList<T>.this[int index] { get => _items[index]; set => throw new NotSupportedException(); }
	int IList<T>.IndexOf(T item) => _items.IndexOf(item);
	void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
	void IList<T>.RemoveAt(int index) => throw new NotSupportedException();
}
