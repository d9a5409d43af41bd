// Engine stand-in: Godot's ConfirmationDialog (keeps what it is given; no renderer draws it).
namespace Godot;

public partial class ConfirmationDialog : AcceptDialog
{
	public string CancelButtonText { get; set; } = "Cancel";
	public ConfirmationDialog() { }
}
