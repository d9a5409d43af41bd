// Engine stand-in: Godot's Input (parsed events are queued for the next frame; keys held by parsed key events; the mouse position).
namespace Godot;

public static partial class Input
{
	private static readonly HashSet<Key> Held = new();
	internal static readonly Queue<InputEvent> Queued = new();

	public static bool IsKeyPressed(Key keycode) => Held.Contains(keycode);

	public static void ParseInputEvent(InputEvent @event)
	{
		if (@event is InputEventKey key)
		{
			if (key.Pressed) Held.Add(key.Keycode);
			else Held.Remove(key.Keycode);
		}
		Queued.Enqueue(@event);
	}

	public static void WarpMouse(Vector2 position) => EngineLoop.Root.MousePosition = position;
}
