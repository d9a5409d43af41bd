// Engine stand-in: Godot's StyleBoxEmpty (a stylebox that draws nothing, here as in Godot).
namespace Godot;

public partial class StyleBoxEmpty : StyleBox
{
	public StyleBoxEmpty() { }
}
