// Engine stand-in: Godot's Control (anchors and offsets give its rectangle; input reaches _GuiInput by mouse filter; theme overrides are kept).
namespace Godot;

public partial class Control : CanvasItem
{
	// Anchors as fractions of the parent's rectangle (left, top, right, bottom); offsets are added to them.
	private float _anchorLeft, _anchorTop, _anchorRight, _anchorBottom;
	internal readonly Dictionary<string, int> ConstantOverrides = new();
	internal readonly Dictionary<string, int> FontSizeOverrides = new();

	public virtual void _GuiInput(InputEvent @event) { }
	public float OffsetTop { get; set; }
	public bool ClipContents { get; set; }
	public Vector2 CustomMinimumSize { get; set; }
	public Control.FocusModeEnum FocusMode { get; set; }
	public Control.GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
	public Control.GrowDirection GrowVertical { get; set; } = GrowDirection.End;
	public Control.MouseFilterEnum MouseFilter { get; set; }
	public float OffsetBottom { get; set; }
	public float OffsetLeft { get; set; }
	public float OffsetRight { get; set; }
	public Control.SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
	public Control.SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
	public Theme Theme { get; set; }
	public StringName ThemeTypeVariation { get; set; }
	public string TooltipText { get; set; }

	public Control() => MouseFilter = this is Container ? MouseFilterEnum.Pass : MouseFilterEnum.Stop;

	private Vector2 ParentSize => Parent is Control parent ? parent.Size : GetViewport()?.Extent ?? Viewport.WindowSize;

	/// The rectangle in the parent, grown to the minimum size in the grow directions.
	private Rect2 Rect()
	{
		Vector2 parent = ParentSize, min = GetCombinedMinimumSize();
		float left = _anchorLeft * parent.X + OffsetLeft, right = _anchorRight * parent.X + OffsetRight;
		float top = _anchorTop * parent.Y + OffsetTop, bottom = _anchorBottom * parent.Y + OffsetBottom;
		(left, right) = Grow(left, right, min.X, GrowHorizontal);
		(top, bottom) = Grow(top, bottom, min.Y, GrowVertical);
		return new Rect2(new Vector2(left, top), new Vector2(right - left, bottom - top));
	}

	private static (float, float) Grow(float begin, float end, float min, GrowDirection direction)
	{
		float missing = min - (end - begin);
		if (missing <= 0) return (begin, end);
		return direction switch
		{
			GrowDirection.Begin => (begin - missing, end),
			GrowDirection.Both => (begin - missing / 2, end + missing / 2),
			_ => (begin, end + missing),
		};
	}

	public Vector2 Position
	{
		get => Rect().Position;
		set
		{
			Vector2 shift = value - Rect().Position;
			OffsetLeft += shift.X; OffsetRight += shift.X; OffsetTop += shift.Y; OffsetBottom += shift.Y;
		}
	}

	public Vector2 Size
	{
		get => Rect().Size;
		set
		{
			Rect2 rect = Rect();
			OffsetRight += value.X - rect.Size.X;
			OffsetBottom += value.Y - rect.Size.Y;
		}
	}

	/// Where a container puts it: anchored at the parent's top left, these offsets from there.
	internal void Place(Rect2 rect)
	{
		_anchorLeft = _anchorTop = _anchorRight = _anchorBottom = 0;
		(OffsetLeft, OffsetTop, OffsetRight, OffsetBottom) = (rect.Position.X, rect.Position.Y, rect.End.X, rect.End.Y);
	}

	/// The rectangle on the screen, through the Controls above it.
	internal Rect2 GlobalRect()
	{
		Rect2 rect = Rect();
		return Parent is Control parent ? new Rect2(parent.GlobalRect().Position + rect.Position, rect.Size) : rect;
	}

	public void AcceptEvent() => EngineLoop.InputHandled = true;

	public void AddThemeConstantOverride(StringName name, int constant) => ConstantOverrides[name.ToString()] = constant;

	public void AddThemeFontSizeOverride(StringName name, int fontSize) => FontSizeOverrides[name.ToString()] = fontSize;

	/// What the content needs: containers add up their children; text is measured at the font's size.
	internal virtual Vector2 ContentMinimumSize() => Vector2.Zero;

	/// A stand-in's measure of text: no font is loaded, so each character is 0.6 of the font size.
	internal Vector2 TextSize(string text)
	{
		int size = FontSizeOverrides.TryGetValue("font_size", out int own) ? own : 16;
		string[] lines = (text ?? "").Split('\n');
		return new Vector2(lines.Max(l => l.Length) * size * 0.6f, lines.Length * size * 1.4f);
	}

	/// Minimum sizes measured once while the containers lay out a frame; null outside that.
	internal static Dictionary<Control, Vector2> Measured { get; set; }

	public Vector2 GetCombinedMinimumSize()
	{
		if (Measured?.TryGetValue(this, out Vector2 known) == true) return known;
		Vector2 content = ContentMinimumSize();
		Vector2 combined = new(Math.Max(content.X, CustomMinimumSize.X), Math.Max(content.Y, CustomMinimumSize.Y));
		Measured?.Add(this, combined);
		return combined;
	}

	/// A colour the nearest theme above it sets for this type (or its variation), else white.
	public Color GetThemeColor(StringName name, StringName themeType = default)
	{
		string type = themeType?.ToString() is { Length: > 0 } given ? given : ThemeTypeVariation?.ToString() ?? GetType().Name;
		for (Node node = this; node is not null; node = node.Parent)
			if (node is Control { Theme: { } theme } && theme.FindColor(name.ToString(), type) is Color color)
				return color;
		return new Color(1, 1, 1, 1);
	}

	/// Shrinks it back to its minimum size.
	public void ResetSize() => Size = Vector2.Zero;

	public void SetAnchorsPreset(Control.LayoutPreset preset, bool keepOffsets = false)
	{
		Rect2 before = Rect();
		(_anchorLeft, _anchorTop, _anchorRight, _anchorBottom) = preset switch
		{
			LayoutPreset.TopLeft => (0f, 0f, 0f, 0f),
			LayoutPreset.TopRight => (1f, 0f, 1f, 0f),
			LayoutPreset.BottomLeft => (0f, 1f, 0f, 1f),
			LayoutPreset.BottomRight => (1f, 1f, 1f, 1f),
			LayoutPreset.CenterLeft => (0f, 0.5f, 0f, 0.5f),
			LayoutPreset.CenterTop => (0.5f, 0f, 0.5f, 0f),
			LayoutPreset.CenterRight => (1f, 0.5f, 1f, 0.5f),
			LayoutPreset.CenterBottom => (0.5f, 1f, 0.5f, 1f),
			LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
			LayoutPreset.LeftWide => (0f, 0f, 0f, 1f),
			LayoutPreset.TopWide => (0f, 0f, 1f, 0f),
			LayoutPreset.RightWide => (1f, 0f, 1f, 1f),
			LayoutPreset.BottomWide => (0f, 1f, 1f, 1f),
			LayoutPreset.VcenterWide => (0f, 0.5f, 1f, 0.5f),
			LayoutPreset.HcenterWide => (0.5f, 0f, 0.5f, 1f),
			_ => (0f, 0f, 1f, 1f),
		};
		if (keepOffsets) Position = before.Position;
	}

	/// The topmost shown Control under a point that takes the mouse, searched from the last child back.
	internal Control ControlAt(Vector2 point)
	{
		if (!Visible) return null;
		for (int i = Children.Count - 1; i >= 0; i--)
			if (Children[i] is Control child && child.ControlAt(point) is { } hit) return hit;
		return MouseFilter != MouseFilterEnum.Ignore && GlobalRect().HasPoint(point) ? this : null;
	}

	public enum FocusModeEnum
	{
		None = 0,
		Click = 1,
	}

	public enum GrowDirection
	{
		Begin = 0,
		End = 1,
		Both = 2,
	}

	public enum LayoutPreset
	{
		TopLeft = 0,
		TopRight = 1,
		BottomLeft = 2,
		BottomRight = 3,
		CenterLeft = 4,
		CenterTop = 5,
		CenterRight = 6,
		CenterBottom = 7,
		Center = 8,
		LeftWide = 9,
		TopWide = 10,
		RightWide = 11,
		BottomWide = 12,
		VcenterWide = 13,
		HcenterWide = 14,
		FullRect = 15,
	}

	public enum MouseFilterEnum
	{
		Stop = 0,
		Pass = 1,
		Ignore = 2,
	}

	public enum SizeFlags
	{
		ShrinkBegin = 0,
		Fill = 1,
		Expand = 2,
		ExpandFill = 3,
		ShrinkCenter = 4,
		ShrinkEnd = 8,
	}

	public partial class SignalName
	{
	}
}
