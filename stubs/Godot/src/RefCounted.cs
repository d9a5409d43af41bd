// Engine stand-in: Godot's RefCounted (the base of reference-counted objects; .NET's collector frees them).
namespace Godot;

public partial class RefCounted : GodotObject
{
}
