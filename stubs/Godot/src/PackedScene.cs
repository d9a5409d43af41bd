// Engine stand-in: Godot's PackedScene (holds no scene, so it instantiates nothing).
namespace Godot;

public partial class PackedScene : Resource
{
	public T Instantiate<T>(PackedScene.GenEditState editState = (PackedScene.GenEditState)0) where T : class
		=> (T)(object)Instantiate(editState);

	// Scenes are never decoded here, so every PackedScene is the empty one Godot can't instantiate.
	public Node Instantiate(PackedScene.GenEditState editState = (PackedScene.GenEditState)0)
	{
		GD.EngineError("Condition \"!can_instantiate()\" is true. Returned: nullptr");
		return null;
	}

	public enum GenEditState
	{
	}
}
