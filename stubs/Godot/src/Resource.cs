namespace Godot;

public partial class Resource : RefCounted
{
	public Rid GetRid() => throw new System.NotImplementedException();
}
