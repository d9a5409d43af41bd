namespace Godot;

public partial class Range : Control
{
	public double Value { get; set; }
	public double MaxValue { get; set; }
	public double MinValue { get; set; }
	public bool Rounded { get; set; }
	public double Step { get; set; }
	public event Range.ValueChangedEventHandler ValueChanged;
	public delegate void ValueChangedEventHandler(double value);
}
