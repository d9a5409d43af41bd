// Engine stand-in: Godot's OptionButton (a list of items; the selected one shows as its text).
namespace Godot;

public partial class OptionButton : Button
{
	private readonly List<string> _items = new();
	private int _selected = -1;

	public int Selected { get => _selected; set => Select(value); }
	public OptionButton() { }
	public event OptionButton.ItemSelectedEventHandler ItemSelected;

	public void AddItem(string label, int id = -1)
	{
		_items.Add(label);
		if (_selected < 0) Select(0);
	}

	public void Clear()
	{
		_items.Clear();
		_selected = -1;
		Text = "";
	}

	/// Selecting from code raises no ItemSelected, as in Godot.
	public void Select(int idx)
	{
		_selected = idx >= 0 && idx < _items.Count ? idx : -1;
		Text = _selected >= 0 ? _items[_selected] : "";
	}

	public delegate void ItemSelectedEventHandler(long index);
}
