// Engine stand-in: Godot's StyleBoxFlat (keeps its colours, border widths and corner radii; draws nothing).
namespace Godot;

public partial class StyleBoxFlat : StyleBox
{
	public Color BgColor { get; set; }
	public Color BorderColor { get; set; }
	/// <summary>Left, top, right, bottom.</summary>
	internal readonly int[] BorderWidths = new int[4];
	/// <summary>Top left, top right, bottom right, bottom left.</summary>
	internal readonly int[] CornerRadii = new int[4];
	public StyleBoxFlat() { }
	public void SetBorderWidthAll(int width) => System.Array.Fill(BorderWidths, width);
	public void SetCornerRadiusAll(int radius) => System.Array.Fill(CornerRadii, radius);
}
