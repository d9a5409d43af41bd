// Engine stand-in: Godot's GridContainer (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class GridContainer : Container
{
	public int Columns { get; set; }
	public GridContainer() { }
}
