namespace Godot;

public partial class Control : CanvasItem
{
	public virtual void _GuiInput(InputEvent @event) { }
	public float OffsetTop { get; set; }
	public Vector2 Size { get; set; }
	public bool ClipContents { get; set; }
	public Vector2 CustomMinimumSize { get; set; }
	public Control.FocusModeEnum FocusMode { get; set; }
	public Control.GrowDirection GrowHorizontal { get; set; }
	public Control.GrowDirection GrowVertical { get; set; }
	public Control.MouseFilterEnum MouseFilter { get; set; }
	public float OffsetBottom { get; set; }
	public float OffsetLeft { get; set; }
	public float OffsetRight { get; set; }
	public Vector2 Position { get; set; }
	public Control.SizeFlags SizeFlagsHorizontal { get; set; }
	public Control.SizeFlags SizeFlagsVertical { get; set; }
	public Theme Theme { get; set; }
	public StringName ThemeTypeVariation { get; set; }
	public string TooltipText { get; set; }
	public Control() { }
	public void AcceptEvent() => throw new System.NotImplementedException();
	public void AddThemeConstantOverride(StringName name, int constant) => throw new System.NotImplementedException();
	public void AddThemeFontSizeOverride(StringName name, int fontSize) => throw new System.NotImplementedException();
	public Vector2 GetCombinedMinimumSize() => throw new System.NotImplementedException();
	public Color GetThemeColor(StringName name, StringName themeType = default) => throw new System.NotImplementedException();
	public void ResetSize() => throw new System.NotImplementedException();
	public void SetAnchorsPreset(Control.LayoutPreset preset, bool keepOffsets = false) => throw new System.NotImplementedException();
	public enum FocusModeEnum
	{
		None = 0,
		Click = 1,
	}
	public enum GrowDirection
	{
		Begin = 0,
		Both = 2,
	}
	public enum LayoutPreset
	{
		TopLeft = 0,
		TopRight = 1,
		BottomRight = 3,
		CenterTop = 5,
		LeftWide = 9,
		BottomWide = 12,
		FullRect = 15,
	}
	public enum MouseFilterEnum
	{
		Stop = 0,
		Ignore = 2,
	}
	public enum SizeFlags
	{
		ShrinkBegin = 0,
		ExpandFill = 3,
		ShrinkCenter = 4,
		ShrinkEnd = 8,
	}
	public partial class SignalName
	{
	}
}
