// Engine stand-in: Godot's BaseButton (the pressed signal raises Pressed; toggle buttons keep their state and raise Toggled).
namespace Godot;

public partial class BaseButton : Control
{
	private bool _pressed;

	public bool ButtonPressed
	{
		get => _pressed;
		set
		{
			if (_pressed == value) return;
			_pressed = value;
			if (ToggleMode) Toggled?.Invoke(value);
		}
	}

	public bool Disabled { get; set; }
	public bool ToggleMode { get; set; }
	public event System.Action Pressed;
	public event BaseButton.ToggledEventHandler Toggled;

	public void SetPressedNoSignal(bool pressed) => _pressed = pressed;

	/// A press as a click gives it: a toggle button flips first.
	internal override void RaiseSignal(string signal, Variant[] args)
	{
		if (signal != SignalName.Pressed.ToString()) return;
		if (ToggleMode) ButtonPressed = !_pressed;
		Pressed?.Invoke();
	}

	/// A left click released over it presses it, unless it is disabled.
	public override void _GuiInput(InputEvent @event)
	{
		if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } && !Disabled)
		{
			AcceptEvent();
			EmitSignal(SignalName.Pressed);
		}
	}

	public partial class SignalName
	{
		public static readonly StringName Pressed = "pressed";
	}

	public delegate void ToggledEventHandler(bool toggledOn);
}
