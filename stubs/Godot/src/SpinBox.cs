namespace Godot;

public partial class SpinBox : Range
{
	public bool Editable { get; set; }
	public string Suffix { get; set; }
	public SpinBox() { }
	public LineEdit GetLineEdit() => throw new System.NotImplementedException();
}
