namespace Godot;

public partial class StyleBox : Resource
{
	public void SetContentMarginAll(float offset) => throw new System.NotImplementedException();
}
