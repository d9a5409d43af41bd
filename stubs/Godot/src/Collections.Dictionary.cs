// Engine stand-in: Godot's Collections.Dictionary (a Variant dictionary; the client only names the type).
namespace Godot.Collections;

public partial class Dictionary
{
}
