namespace Godot;

public partial struct Vector2I
{
}
