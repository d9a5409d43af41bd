// Engine stand-in: Godot's Rid value type, a handle that names a resource to the servers.
namespace Godot;

public readonly partial struct Rid
{
	internal Rid(ulong id) => Id = id;

	internal ulong Id { get; }
}
