namespace Godot;

public partial class BoxContainer : Container
{
	public BoxContainer.AlignmentMode Alignment { get; set; }
	public enum AlignmentMode
	{
		Center = 1,
		End = 2,
	}
}
