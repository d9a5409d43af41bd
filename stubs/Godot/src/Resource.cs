// Engine stand-in: Godot's Resource (the base of the data objects; its Rid names it to the stand-in's servers).
namespace Godot;

public partial class Resource : RefCounted
{
	private static readonly Dictionary<ulong, WeakReference<Resource>> ByRid = new();
	private Rid _rid;

	public Rid GetRid()
	{
		if (_rid.Id == 0)
		{
			_rid = new Rid((ulong)ByRid.Count + 1);
			ByRid[_rid.Id] = new WeakReference<Resource>(this);
		}
		return _rid;
	}

	internal static Resource FromRid(Rid rid) => ByRid.TryGetValue(rid.Id, out var named) && named.TryGetTarget(out var resource) ? resource : null;
}
