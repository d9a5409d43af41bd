// Engine stand-in: Godot's GridContainer (children in rows of Columns cells; each column as wide as its
// widest child, each row as tall as its tallest; expanding columns share what is left).
namespace Godot;

public partial class GridContainer : Container
{
	public int Columns { get; set; } = 1;
	public GridContainer() { }

	private (float[] Widths, float[] Heights, int Gap, int RowGap) Cells()
	{
		var shown = Shown.ToList();
		int columns = Math.Max(1, Columns), rows = (shown.Count + columns - 1) / columns;
		float[] widths = new float[columns], heights = new float[rows];
		for (int i = 0; i < shown.Count; i++)
		{
			Vector2 min = shown[i].GetCombinedMinimumSize();
			widths[i % columns] = Math.Max(widths[i % columns], min.X);
			heights[i / columns] = Math.Max(heights[i / columns], min.Y);
		}
		return (widths, heights, Constant("h_separation", 4), Constant("v_separation", 4));
	}

	internal override Vector2 ContentMinimumSize()
	{
		var (widths, heights, gap, rowGap) = Cells();
		return new Vector2(widths.Sum() + gap * Math.Max(0, widths.Length - 1), heights.Sum() + rowGap * Math.Max(0, heights.Length - 1));
	}

	internal override void Sort()
	{
		var shown = Shown.ToList();
		var (widths, heights, gap, rowGap) = Cells();
		int columns = widths.Length;
		var expanding = Enumerable.Range(0, columns)
			.Where(c => shown.Where((_, i) => i % columns == c).Any(child => (child.SizeFlagsHorizontal & SizeFlags.Expand) != 0)).ToList();
		// Only columns take the spare width. Godot's GridContainer also stretches rows whose
		// children expand vertically; that never happens here.
		float spare = Size.X - ContentMinimumSize().X;
		if (spare > 0) foreach (int c in expanding) widths[c] += spare / expanding.Count;
		float y = 0;
		for (int row = 0; row < heights.Length; row++)
		{
			float x = 0;
			for (int c = 0; c < columns && row * columns + c < shown.Count; c++)
			{
				Fit(shown[row * columns + c], new Rect2(x, y, widths[c], heights[row]));
				x += widths[c] + gap;
			}
			y += heights[row] + rowGap;
		}
	}
}
