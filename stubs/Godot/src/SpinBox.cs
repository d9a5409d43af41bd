// Engine stand-in: Godot's SpinBox (a Range with a line edit that shows its value).
namespace Godot;

public partial class SpinBox : Range
{
	private readonly LineEdit _edit = new();

	public bool Editable { get; set; } = true;
	public string Suffix { get; set; } = "";

	public SpinBox() => ValueChanged += value => _edit.Text = Shown(value);

	private string Shown(double value) => (value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Suffix).TrimEnd();

	internal override void EnteredTree()
	{
		base.EnteredTree();
		_edit.Text = Shown(Value);
	}

	public LineEdit GetLineEdit() => _edit;
}
