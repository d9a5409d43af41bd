namespace Godot;

public partial struct Rid
{
}
