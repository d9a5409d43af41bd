// Engine stand-in: Godot's CanvasItem (visibility, redraw requests; no renderer: draw calls are counted and draw nothing).
namespace Godot;

public partial class CanvasItem : Node
{
	internal bool RedrawQueued { get; set; }
	internal int DrawCalls { get; private set; }

	public virtual void _Draw() { }
	public bool Visible { get; set; } = true;
	public Material Material { get; set; }
	public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
	public CanvasItem.TextureFilterEnum TextureFilter { get; set; }
	public int ZIndex { get; set; }

	internal override void EnteredTree() => RedrawQueued = true;

	/// Shown when it and every CanvasItem, CanvasLayer and Window above it are shown.
	internal bool IsVisibleInTree()
	{
		for (Node node = this; node is not null; node = node.Parent)
			if (node is CanvasItem { Visible: false } or CanvasLayer { Visible: false } or Window { Visible: false })
				return false;
		return true;
	}

	/// The canvas transform applies to items outside a CanvasLayer.
	internal bool OnCanvasLayer()
	{
		for (var node = Parent; node is not null; node = node.Parent)
			if (node is CanvasLayer) return true;
		return false;
	}

	private void Drawn() => DrawCalls++;

	public void DrawCircle(Vector2 position, float radius, Color color) => Drawn();
	public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = default, Texture2D texture = default) => Drawn();
	public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) => Drawn();
	public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) => Drawn();
	public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) => Drawn();
	/// <summary>
	/// This stub ignores the transform it is given, unlike Godot, where it sets the transform
	/// applied to the draw calls that follow.
	/// </summary>
	public void DrawSetTransformMatrix(Transform2D xform) { }
	public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = (HorizontalAlignment)0, float width = -1f, int fontSize = 16, Nullable<Color> modulate = default, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = (TextServer.Direction)0, TextServer.Orientation orientation = (TextServer.Orientation)0) => Drawn();
	public void DrawTexture(Texture2D texture, Vector2 position, Nullable<Color> modulate = default) => Drawn();
	public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Nullable<Color> modulate = default, bool transpose = false) => Drawn();

	public Vector2 GetGlobalMousePosition()
	{
		var viewport = GetViewport();
		return OnCanvasLayer() ? viewport.MousePosition : viewport.GetCanvasTransform().AffineInverse() * viewport.MousePosition;
	}

	public Rect2 GetViewportRect() => GetViewport().GetVisibleRect();

	public void QueueRedraw() => RedrawQueued = true;

	public enum TextureFilterEnum
	{
		Linear = 2,
		LinearWithMipmaps = 4,
	}

	public partial class SignalName
	{
	}
}
