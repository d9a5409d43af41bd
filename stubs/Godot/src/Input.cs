namespace Godot;

public static partial class Input
{
	public static bool IsKeyPressed(Key keycode) => throw new System.NotImplementedException();
	public static void ParseInputEvent(InputEvent @event) => throw new System.NotImplementedException();
	public static void WarpMouse(Vector2 position) => throw new System.NotImplementedException();
}
