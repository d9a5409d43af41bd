namespace Godot;

public partial class BaseButton : Control
{
	public bool ButtonPressed { get; set; }
	public bool Disabled { get; set; }
	public bool ToggleMode { get; set; }
	public event System.Action Pressed;
	public event BaseButton.ToggledEventHandler Toggled;
	public void SetPressedNoSignal(bool pressed) => throw new System.NotImplementedException();
	public partial class SignalName
	{
		public static StringName Pressed;
	}
	public delegate void ToggledEventHandler(bool toggledOn);
}
