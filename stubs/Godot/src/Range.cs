// Engine stand-in: Godot's Range (a value kept between its bounds, on its step; a change raises ValueChanged).
namespace Godot;

public partial class Range : Control
{
	private double _value;

	public double Value
	{
		get => _value;
		set
		{
			double v = Step > 0 ? MinValue + Math.Round((value - MinValue) / Step) * Step : value;
			v = Math.Clamp(v, MinValue, Math.Max(MinValue, MaxValue));
			if (Rounded) v = Math.Round(v);
			if (v == _value) return;
			_value = v;
			ValueChanged?.Invoke(v);
		}
	}

	public double MaxValue { get; set; } = 100;
	public double MinValue { get; set; }
	public bool Rounded { get; set; }
	public double Step { get; set; } = 1;
	public event Range.ValueChangedEventHandler ValueChanged;
	public delegate void ValueChangedEventHandler(double value);
}
