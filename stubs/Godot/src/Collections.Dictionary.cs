namespace Godot.Collections;

public partial class Dictionary
{
}
