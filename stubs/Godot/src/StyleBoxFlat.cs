namespace Godot;

public partial class StyleBoxFlat : StyleBox
{
	public Color BgColor { get; set; }
	public Color BorderColor { get; set; }
	public StyleBoxFlat() { }
	public void SetBorderWidthAll(int width) => throw new System.NotImplementedException();
	public void SetCornerRadiusAll(int radius) => throw new System.NotImplementedException();
}
