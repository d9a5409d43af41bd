namespace Godot;

public partial class GridContainer : Container
{
	public int Columns { get; set; }
	public GridContainer() { }
}
