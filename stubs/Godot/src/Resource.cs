// Engine stand-in: Godot's Resource (the base of the data objects; no render server stands behind its Rid).
namespace Godot;

public partial class Resource : RefCounted
{
	public Rid GetRid() => default;
}
