namespace Godot;

public partial struct Variant
{
	public bool AsBool() => throw new System.NotImplementedException();
	public static implicit operator Variant(bool from) => throw new System.NotImplementedException();
	public static implicit operator Variant(Color from) => throw new System.NotImplementedException();
	public static implicit operator Variant(Color[] from) => throw new System.NotImplementedException();
	public static implicit operator Variant(GodotObject from) => throw new System.NotImplementedException();
	public static implicit operator Variant(Vector2 from) => throw new System.NotImplementedException();
	public static implicit operator Variant(Vector2[] from) => throw new System.NotImplementedException();
	public static implicit operator Variant(Vector3 from) => throw new System.NotImplementedException();
	public static implicit operator Variant(Vector3[] from) => throw new System.NotImplementedException();
	public static implicit operator Variant(int from) => throw new System.NotImplementedException();
	public static implicit operator Variant(int[] from) => throw new System.NotImplementedException();
	public static implicit operator Variant(float from) => throw new System.NotImplementedException();
	public static implicit operator Variant(float[] from) => throw new System.NotImplementedException();
}
