namespace Godot.Collections;

public partial class Array
{
	public Variant this[int index] { get => throw new System.NotImplementedException(); set => throw new System.NotImplementedException(); }
	public Array() { }
	public Error Resize(int newSize) => throw new System.NotImplementedException();
}
