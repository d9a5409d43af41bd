// Engine stand-in: Godot's AcceptDialog (a hidden window until popped up; the confirmed signal raises Confirmed).
namespace Godot;

public partial class AcceptDialog : Window
{
	public string DialogText { get; set; }
	public string OkButtonText { get; set; } = "OK";
	public event System.Action Confirmed;

	internal override void RaiseSignal(string signal, Variant[] args)
	{
		if (signal != "confirmed") return;
		Visible = false;
		Confirmed?.Invoke();
	}
}
