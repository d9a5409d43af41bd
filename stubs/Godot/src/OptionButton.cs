namespace Godot;

public partial class OptionButton : Button
{
	public int Selected { get; set; }
	public OptionButton() { }
	public event OptionButton.ItemSelectedEventHandler ItemSelected;
	public void AddItem(string label, int id = -1) => throw new System.NotImplementedException();
	public void Clear() => throw new System.NotImplementedException();
	public void Select(int idx) => throw new System.NotImplementedException();
	public delegate void ItemSelectedEventHandler(long index);
}
