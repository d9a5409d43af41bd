namespace Godot;

public partial class CanvasItem : Node
{
	public virtual void _Draw() { }
	public bool Visible { get; set; }
	public Material Material { get; set; }
	public Color Modulate { get; set; }
	public CanvasItem.TextureFilterEnum TextureFilter { get; set; }
	public int ZIndex { get; set; }
	public void DrawCircle(Vector2 position, float radius, Color color) => throw new System.NotImplementedException();
	public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = default, Texture2D texture = default) => throw new System.NotImplementedException();
	public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) => throw new System.NotImplementedException();
	public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) => throw new System.NotImplementedException();
	public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) => throw new System.NotImplementedException();
	public void DrawSetTransformMatrix(Transform2D xform) => throw new System.NotImplementedException();
	public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = (HorizontalAlignment)0, float width = -1f, int fontSize = 16, Nullable<Color> modulate = default, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = (TextServer.Direction)0, TextServer.Orientation orientation = (TextServer.Orientation)0) => throw new System.NotImplementedException();
	public void DrawTexture(Texture2D texture, Vector2 position, Nullable<Color> modulate = default) => throw new System.NotImplementedException();
	public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Nullable<Color> modulate = default, bool transpose = false) => throw new System.NotImplementedException();
	public Vector2 GetGlobalMousePosition() => throw new System.NotImplementedException();
	public Rect2 GetViewportRect() => throw new System.NotImplementedException();
	public void QueueRedraw() => throw new System.NotImplementedException();
	public enum TextureFilterEnum
	{
		Linear = 2,
		LinearWithMipmaps = 4,
	}
	public partial class SignalName
	{
	}
}
