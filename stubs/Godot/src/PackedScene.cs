namespace Godot;

public partial class PackedScene : Resource
{
	public T Instantiate<T>(PackedScene.GenEditState editState = (PackedScene.GenEditState)0) where T : class => throw new System.NotImplementedException();
	public Node Instantiate(PackedScene.GenEditState editState = (PackedScene.GenEditState)0) => throw new System.NotImplementedException();
	public enum GenEditState
	{
	}
}
