/*
 * Builds the whole in-game interface in code once the node is ready. After that it only shows
 * state handed to it through the Set and Show methods, and it reports user choices back out as
 * events. Tools use one flat index: FirstTool of the tab plus the position inside it. Tools,
 * _buttons and _entries are filled in that same order. Most list setters compare against what they
 * last drew and rebuild child controls only on a change. A chosen tool and a chosen spell exclude
 * each other: Select clears the spell and SelectSpell clears the tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// <summary>
/// The screen's furniture, all of it created here: no scene file to keep. A panel down the
/// left edge, a bar along the bottom, a building's panel and a banner in the middle.
/// </summary>
public partial class Hud : CanvasLayer {
	/// <summary>
	/// What a tool does when chosen. Build goes with a building type; in Categories every other
	/// value belongs to a tool whose Building is null.
	/// </summary>
	public enum ToolAction {
		Build,
		Survey,
		SpawnCarriers,
		Scout,
		Spy,
		Pioneers,
	}

	/// <summary>
	/// Building is null for each non-Build tool. _Ready puts those on the action row at the bottom,
	/// except SpawnCarriers, which stays in the build grid.
	/// </summary>
	public readonly record struct Tool(string Label, BuildingType? Building, ToolAction Action = ToolAction.Build) {
		/// <summary>Today's common shape: build this one kind.</summary>
		public static Tool Of(string label, BuildingType building)
			=> new(label, building);
	}

	/// <summary>
	/// The gift form as read when Send is pressed. Receiver is a player number or
	/// TradeRules.AnyPlayer. Repeat is the repeat list's item index cast to GiftRepeat. A
	/// ReturnAmount of 0 makes it a plain gift.
	/// </summary>
	public readonly record struct TradeForm(int Receiver, Good Good, int Amount, GiftRepeat Repeat,
		int KeepAbove, int IntervalSeconds, Good ReturnGood, int ReturnAmount);

	/// <summary>
	/// The order here fixes every tool's flat index: Storage is 0, Grain farm 5 and Survey 14.
	/// Sandbox must stay last, because ShowBuildBar hides only the last tab and NextCategory leaves
	/// the last category out of its cycle while the sandbox is off. Moving a tool also changes the
	/// number key it answers to.
	/// </summary>
	public static readonly (string Name, Tool[] Tools)[] Categories = [
		("Materials", [
			Tool.Of("Storage", BuildingType.Storage),
			Tool.Of("Woodcutter", BuildingType.Woodcutter),
			Tool.Of("Forester", BuildingType.Forester),
			Tool.Of("Sawmill", BuildingType.Sawmill),
			Tool.Of("Stonecutter", BuildingType.Stonecutter)]),
		("Food", [
			Tool.Of("Grain farm", BuildingType.GrainFarm), Tool.Of("Mill", BuildingType.Mill),
			Tool.Of("Waterworks", BuildingType.Waterworks),
			Tool.Of("Bakery", BuildingType.Bakery),
			Tool.Of("Fisherman's hut", BuildingType.Fisher),
			Tool.Of("Ranch", BuildingType.Ranch), Tool.Of("Slaughterhouse", BuildingType.Slaughterhouse),
			Tool.Of("Hunter's hut", BuildingType.HunterHut),
			Tool.Of("Fire pit", BuildingType.FirePit)]),
		("Mining", [
			new Tool("Survey (geologist)", null, ToolAction.Survey),
			Tool.Of("Coal mine", BuildingType.CoalMine), Tool.Of("Iron mine", BuildingType.IronMine),
			Tool.Of("Gold mine", BuildingType.GoldMine), Tool.Of("Stone mine", BuildingType.StoneMine)]),
		("Metal", [
			Tool.Of("Iron smelter", BuildingType.IronSmelter),
			Tool.Of("Gold smelter", BuildingType.GoldSmelter),
			Tool.Of("Toolsmith", BuildingType.Toolsmith),
			Tool.Of("Weaponsmith", BuildingType.Weaponsmith)]),
		("Housing", [
			Tool.Of("Small house", BuildingType.ResidenceSmall),
			Tool.Of("Medium house", BuildingType.ResidenceMedium),
			Tool.Of("Large house", BuildingType.ResidenceLarge)]),
		("Military", [
			Tool.Of("Small tower", BuildingType.SmallTower),
			Tool.Of("Large tower", BuildingType.LargeTower),
			Tool.Of("Castle", BuildingType.Castle),
			Tool.Of("Barracks", BuildingType.Barracks),
			new Tool("Scout (a carrier)", null, ToolAction.Scout),
			new Tool("Spy outpost (a carrier)", null, ToolAction.Spy),
			new Tool("Pioneer (carrier + shovel)", null, ToolAction.Pioneers),
			Tool.Of("Watchtower", BuildingType.Watchtower)]),
		("Faith", [
			Tool.Of("Beehive", BuildingType.Beehive),
			Tool.Of("Brewery", BuildingType.Brewery),
			Tool.Of("Grove temple", BuildingType.ForestTemple),
			Tool.Of("Large temple", BuildingType.LargeTemple)]),
		("Trade", [
			Tool.Of("Trade post", BuildingType.TradePost),
			Tool.Of("Dock", BuildingType.Dock)]),
		("Sandbox", [new Tool("Carriers ×4", null, ToolAction.SpawnCarriers)])];

	/// <summary>Every tool of every category, in bar order.</summary>
	public static readonly Tool[] Tools = [.. Categories.SelectMany(c => c.Tools)];

	/// <summary>Whether the sandbox tab is offered.</summary>
	private bool _sandbox;

	/// <summary>Keys 1-9: the tools of the open category.</summary>
	public int? ToolForKey(Key key) {
		// Only the nine digit keys map to tools; the key's distance from Key1 is the position
		// inside the open tab.
		if (key >= Key.Key1 && key <= Key.Key9) {
			// Key1 gives 0 and Key9 gives 8, so a tab with more than nine tools leaves the rest
			// without a key.
			int index = (int)(key - Key.Key1);
			// A digit past the tab's last tool yields nothing, e.g. Key6 in Materials, which holds
			// five tools.
			if (index < Categories[_category].Tools.Length) {
				// FirstTool sums the lengths of the earlier tabs. In Food (tab 1), Key3 gives 5 +
				// 2 = 7, which is Waterworks.
				return FirstTool(_category) + index;
			}
		}
		// Null tells the caller this key picks no tool.
		return null;
	}

	/// <summary>To the next group of tools.</summary>
	public void NextCategory() => OpenCategory((_category + 1) % (Categories.Length - (_sandbox ? 0 : 1)));

	/// <summary>Where a category's tools start, by their lengths.</summary>
	private static int FirstTool(int category)
		=> Categories.Take(category).Sum(c => c.Tools.Length);

	/// <summary>
	/// The frame near the top of the left column; its MinimapView child is the Minimap property.
	/// </summary>
	public PanelContainer MinimapSlot { get; private set; }
	public MinimapView Minimap { get; private set; }

	/// <summary>
	/// _buttons holds one button per tool in flat tool order, whether it sits in the grid or on the
	/// action row. _categoryButtons holds one tab per category, so its last entry is the sandbox
	/// tab.
	/// </summary>
	private readonly List<Button> _categoryButtons = [], _buttons = [];
	/// <summary>
	/// One slot per tool, aligned with _buttons and Tools. It is null for action-row tools;
	/// otherwise it holds the build button's labels, its icon, and the type used to look up its
	/// cost.
	/// </summary>
	private readonly List<(Label Name, Label Cost, TextureRect Icon, BuildingType Type)?> _entries = [];
	/// <summary>
	/// Index into Categories of the tab whose tools are showing.
	/// </summary>
	private int _category;
	/// <summary>
	/// Flat index of the chosen tool, or -1 for none.
	/// </summary>
	public int SelectedTool { get; private set; } = -1;
	/// <summary>
	/// Flat indices of the tools on the action row; OpenCategory keeps these visible whatever tab
	/// is open.
	/// </summary>
	private readonly HashSet<int> _onBar = [];
	/// <summary>
	/// The three recruit buttons, rank 1 at index 0.
	/// </summary>
	private readonly List<Button> _rankButtons = [];
	private readonly List<Button> _boatButtons = [];
	/// <summary>
	/// User choices leave through these events; nothing here changes game state, so each answer
	/// rests with the subscribers.
	/// </summary>
	public event Action BuildingPanelClosed, DemolishPressed;
	public event Action<bool> PriorityToggled;
	public event Action<int> RankChosen;
	public event Action<SettlerKind> BoatOrdered;
	public event Action ExpeditionPressed;
	/// <summary>
	/// ActiveToggled carries the state wanted next, the opposite of the one last shown.
	/// WorkAreaPressed carries true to move the area and false to reset it.
	/// </summary>
	public event Action<bool> ActiveToggled, WorkAreaPressed;
	public event Action<Good> OrderQueued;
	public event Action<int> ProblemPicked;
	public event Action<int, DiplomacyAction> DiplomacyPicked;
	public event Action<Good?> OverlayChanged;
	public event Action LastOrderRemoved;
	public event Action<bool> OrderModeToggled;
	public event Action<int> AttackRequested;
	/// <summary>A spell was chosen or chosen back off: none means back to ordinary clicking.</summary>
	public event Action<Spell?> SpellChosen;
	public event Action MenuPressed;
	/// <summary>
	/// Changes, not totals: each press sends +1 or -1 for either swordsmen or bowmen, and 0 for the
	/// other.
	/// </summary>
	public event Action<int, int> GarrisonChanged;
	/// <summary>
	/// Also a change of one, -1 or +1, from the guards row in the trade column.
	/// </summary>
	public event Action<int> GuardsChanged;
	public event Action<BuildingType> ExpandRequested;
	private Control _frame;
	private VBoxContainer _menu;
	private GridContainer _bar;
	private HBoxContainer _actions;
	private HBoxContainer _spells;
	private readonly List<(Spell Spell, Button Button)> _spellButtons = [];
	private Label _status, _stock, _standings, _message;
	/// <summary>
	/// Hidden until ToggleDebug; SetStatus updates its text even while it is hidden.
	/// </summary>
	private Label _debug;
	private PanelContainer _banner;
	private Label _bannerText;
	private PanelContainer _hostNotice;
	private Label _hostNoticeText;
	private Button _continueAsHost;
	public event Action ContinueAsHostPressed;
	private PanelContainer _buildingPanel;
	private Label _buildingText;
	private Button _demolish, _priority, _active, _moveArea, _resetArea;
	private Control _ranks, _garrison;
	private Label _garrisonSwords, _garrisonBows;
	private Control _attack;
	private SpinBox _attackCount;
	private Label _attackOf;
	private Button _attackButton;
	private Control _dock;
	private Button _expedition;
	/// <summary>
	/// Last active state given to ShowBuilding, so the button can ask for the opposite.
	/// </summary>
	private bool _isActive;
	private Control _orders;
	private GridContainer _orderButtons;
	/// <summary>
	/// The workshop and faction the order buttons were last built for. ShowOrderButtons rebuilds
	/// only when either differs.
	/// </summary>
	private BuildingType? _orderButtonsFor;
	private Faction _orderButtonsFaction;
	/// <summary>
	/// Faction that the build bar's names, icons and Offered checks were last set up for. It is
	/// separate from the public Faction property, which the order buttons read.
	/// </summary>
	private Faction _faction;
	private Button _problemsButton;
	private PanelContainer _problemsPanel;
	private VBoxContainer _problemsList;
	private ScrollContainer _problemsScroll;
	/// <summary>
	/// Last problem list handed over, kept so an unchanged list leaves the panel alone.
	/// </summary>
	private IReadOnlyList<(int Id, string Text)> _problems = [];
	private Button _diplomacyButton;
	private PanelContainer _diplomacyPanel;
	private VBoxContainer _diplomacyList;
	/// <summary>
	/// Last diplomacy rows, compared by SetDiplomacy before any redraw.
	/// </summary>
	private IReadOnlyList<DiplomacyRow> _diplomacy = [];
	private OptionButton _overlay;
	private Label _orderQueue;
	private Button _ordersAuto;
	private Control _trade;
	// The building column scrolls as one: once the panel grows past the viewport its lower
	// rows stay in reach.
	private ScrollContainer _buildingScroll;
	private VBoxContainer _buildingColumn;
	private VBoxContainer _tradeList, _boardList, _expansionList;
	private Label _guardsLabel;
	/// <summary>
	/// Last agreements and board rows drawn; ShowTrade compares against these before rebuilding.
	/// </summary>
	private IReadOnlyList<TradeRow> _tradeRows = [], _boardRows = [];
	private IReadOnlyList<ExpansionRow> _expansionRows = [];
	private SpinBox _giftReturnAmount;
	private OptionButton _giftReturnGood;
	private Label _giftHint;
	/// <summary>
	/// Partners as last passed in, compared so an unchanged list doesn't rebuild the receiver
	/// picker.
	/// </summary>
	private IReadOnlyList<int> _giftPartners = [];
	/// <summary>
	/// What each item of the To picker stands for, in the same order: the partners, then
	/// TradeRules.AnyPlayer for the final "anyone" item. It stays empty until ShowTrade first fills
	/// the picker, so Send does nothing before then.
	/// </summary>
	private IReadOnlyList<int> _giftReceivers = [];
	private OptionButton _giftTo, _giftGood, _giftRepeat;
	private SpinBox _giftAmount, _giftKeep, _giftInterval;
	private Button _giftSend;
	public event Action<TradeForm> OfferRequested;
	public event Action<int, TradeAction> TradeActed;

	/// <summary>Your own selection: every kind it holds with its count (and the worst health
	/// among a kind's fighters), an optional note, and the actions a selection can be given.
	/// Redrawn only when the contents change.</summary>
	public event Action<SettlerKind, bool> SelectionKindPicked;
	public event Action SelectionStopped;
	/// <summary>Selected pioneers lay their shovels down: they carry again.</summary>
	public event Action PioneersDismissed;
	/// <summary>
	/// True asks the boats to load, false to unload.
	/// </summary>
	public event Action<bool> FerryLoaded;
	public event Action PatrolPressed;
	private PanelContainer _selectionPanel;
	private HBoxContainer _selectionBar;
	/// <summary>
	/// Selection last drawn; SetSelection compares the new one and the note against it.
	/// </summary>
	private IReadOnlyList<(SettlerKind Kind, int Count, float Worst)> _selectionShown = [];
	private string _selectionNote = "";
	/// <summary>
	/// The band sits right of the left column and just above the bottom bar. The centring holder
	/// ignores the mouse, so only the panel itself catches clicks.
	/// </summary>
	private Control BuildSelectionBar() {
		var holder = new CenterContainer {MouseFilter = Control.MouseFilterEnum.Ignore};
		holder.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
		holder.OffsetLeft = HudTheme.ColumnWidth;
		// From 184 to 132 pixels above the bottom edge, a band 52 pixels high.
		holder.OffsetTop = -184; holder.OffsetBottom = -132;
		_selectionPanel = new PanelContainer {Visible = false, ThemeTypeVariation = "HudPanel"};
		_selectionBar = new HBoxContainer();
		_selectionPanel.AddChild(_selectionBar);
		holder.AddChild(_selectionPanel);
		return holder;
	}

	public void SetSelection(IReadOnlyList<(SettlerKind Kind, int Count, float Worst)> groups, string note = "") {
		// Tuples compare by value. The same kinds, counts and worst health in the same order, with
		// the same note, leave the bar untouched; the same groups in another order still count as
		// a change.
		if (groups.SequenceEqual(_selectionShown) && note == _selectionNote) {
			return;
		}
		_selectionShown = groups;
		_selectionNote = note;
		// An empty selection hides the panel, but the bar inside it is still rebuilt with its
		// label and Stop button.
		_selectionPanel.Visible = groups.Count > 0;
		// QueueFree frees the old children at the end of the frame, and the new ones are added
		// straight after.
		foreach (var child in _selectionBar.GetChildren()) {
			child.QueueFree();
		}
		_selectionBar.AddChild(new Label {Text = "Selected:"});
		foreach (var (kind, count, worst) in groups) {
			// A health figure is drawn only for what can be hurt.
			var button = new Button {
				Text = $"{count} {UnitSelection.Name(kind, count)}" + (MilitaryRules.CanBeHurt(kind) ? $"  {worst:P0}" : ""),
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = "Click: only these. Shift-click: drop these."};
			// Copied to a local so each button's handler keeps its own kind.
			var picked = kind;
			// Shift is read when the button is pressed, not when it was built: a plain click keeps
			// only this kind, and a shift-click drops it.
			button.Pressed += () => SelectionKindPicked?.Invoke(picked, Input.IsKeyPressed(Key.Shift));
			_selectionBar.AddChild(button);
		}
		if (note.Length > 0) {
			_selectionBar.AddChild(new Label {Text = note});
		}
		var stop = new Button {
			Text = "Stop",
			FocusMode = Control.FocusModeEnum.None,
			TooltipText = "Stand where they are (geologists stop surveying, pioneers stop staking land)."};
		stop.Pressed += () => SelectionStopped?.Invoke();
		_selectionBar.AddChild(stop);
		// The extra buttons follow what the selection holds: pioneers get Back to carrying,
		// warships get Patrol, and ferries or warships get Load and Unload. A mixed selection can
		// get all of them.
		if (groups.Any(g => g.Kind == SettlerKind.Pioneer)) {
			var back = new Button {
				Text = "Back to carrying",
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = "The selected pioneers take their shovels to storage and carry again."};
			back.Pressed += () => PioneersDismissed?.Invoke();
			_selectionBar.AddChild(back);
		}
		if (groups.Any(g => g.Kind == SettlerKind.Warship)) {
			var patrol = new Button {
				Text = "Patrol",
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = "Then click the water: the warships sail back and forth between here and there, " +
					"shooting at rivals in reach."};
			patrol.Pressed += () => PatrolPressed?.Invoke();
			_selectionBar.AddChild(patrol);
		}
		if (groups.Any(g => g.Kind is SettlerKind.Ferry or SettlerKind.Warship)) {
			var load = new Button {
				Text = "Load",
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = "A ferry takes your soldiers and pioneers within 4 of it aboard " +
					"(up to 12); a warship takes bowmen (up to 6)."};
			load.Pressed += () => FerryLoaded?.Invoke(true);
			var unload = new Button {
				Text = "Unload",
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = "Everyone aboard goes ashore near the boat."};
			unload.Pressed += () => FerryLoaded?.Invoke(false);
			_selectionBar.AddChild(load);
			_selectionBar.AddChild(unload);
		}
	}

	public override void _Ready() {
		// _frame covers the whole screen but ignores the mouse, so clicks pass through except
		// where a child control takes them. Its Theme reaches every control below it, and SetCosts
		// reads a colour from it.
		_frame = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = HudTheme.Create() };
		_frame.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_frame);

		// Left column: HudTheme.ColumnWidth wide and full height, with the minimap on top and the
		// tabbed build menu below.
		var column = new PanelContainer { ThemeTypeVariation = "HudColumn" };
		column.SetAnchorsPreset(Control.LayoutPreset.LeftWide);
		column.OffsetRight = HudTheme.ColumnWidth;
		var panel = new VBoxContainer();
		panel.AddThemeConstantOverride("separation", 8);
		MinimapSlot = new PanelContainer { ThemeTypeVariation = "MinimapFrame",
			CustomMinimumSize = new Vector2(0, 186) };
		MinimapSlot.AddChild(Minimap = new MinimapView());
		panel.AddChild(MinimapSlot);

		_menu = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		var categories = new HFlowContainer();
		// One toggle tab per category. c is copied to category because a for loop shares its
		// variable, so without the copy every handler would see the final value.
		for (int c = 0; c < Categories.Length; c++) {
			int category = c;
			var button = new Button {
				Text = Categories[c].Name,
				ToggleMode = true,
				FocusMode = Control.FocusModeEnum.None,
				ThemeTypeVariation = "MenuTab",
				Icon = HudIcons.Get("tabs", Categories[c].Name)};
			button.Pressed += () => OpenCategory(category);
			categories.AddChild(button);
			_categoryButtons.Add(button);
		}
		_menu.AddChild(categories);
		_actions = new HBoxContainer();
		var grid = new GridContainer { Columns = 1, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_bar = grid;
		// Same nested order as Categories, so FirstTool(c) + i matches each tool's index in Tools,
		// _buttons and _entries.
		for (int c = 0; c < Categories.Length; c++) {
			for (int i = 0; i < Categories[c].Tools.Length; i++) {
				int tool = FirstTool(c) + i;
				var entry = Categories[c].Tools[i];
				Button button;
				// Map commands without a building go to the action row. SpawnCarriers also has no
				// building but becomes a grid button with no icon, so the sandbox tab has an entry
				// to show.
				if (entry.Building is null && entry.Action != ToolAction.SpawnCarriers) {
					// Map commands live on the bar at the bottom, not in the build grid.
					button = new Button {
						Text = entry.Label, ToggleMode = true,
						FocusMode = Control.FocusModeEnum.None, ThemeTypeVariation = "BarButton",
						TooltipText = $"{entry.Label}: key {i + 1} in {Categories[c].Name}",
						Icon = HudIcons.Get("actions", entry.Action.ToString())};
					_actions.AddChild(button);
					_onBar.Add(tool);
					// A null placeholder keeps _entries aligned with _buttons.
					_entries.Add(null);
				} else {
					button = new Button {
						ToggleMode = true,
						FocusMode = Control.FocusModeEnum.None,
						ThemeTypeVariation = "BuildButton",
						TooltipText = entry.Label,
						SizeFlagsHorizontal = Control.SizeFlags.ExpandFill};
					// The face reads e.g. "2 Woodcutter", where the number is the key that picks
					// it inside its tab; ShowBuildBar keeps that prefix when it renames the entry.
					_entries.Add(BuildEntry(button, $"{i + 1} {entry.Label}", entry.Building));
					grid.AddChild(button);
				}
				// Both kinds of button go through Select, so pressing the chosen tool again
				// deselects it.
				button.Pressed += () => Select(tool);
				_buttons.Add(button);
			}
		}
		// Vertical scrolling only, so a long tab scrolls down while the grid keeps the column's
		// width.
		var scroll = new ScrollContainer {
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled};
		scroll.AddChild(grid);
		_menu.AddChild(scroll);
		panel.AddChild(_menu);
		column.AddChild(panel);
		_frame.AddChild(column);

		// Bottom bar: from the column's right edge to the screen's edge, HudTheme.BarHeight tall.
		// It has three rows: commands and message, then stock, then standings and status.
		var bar = new PanelContainer {ThemeTypeVariation = "HudBar"};
		bar.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
		bar.OffsetLeft = HudTheme.ColumnWidth;
		bar.OffsetTop = -HudTheme.BarHeight;
		var hud = new VBoxContainer();
		hud.AddThemeConstantOverride("separation", 2);
		var topRow = new HBoxContainer();
		_problemsButton = new Button {
			Text = "Problems (0)  B", ToggleMode = true,
			FocusMode = Control.FocusModeEnum.None, ThemeTypeVariation = "BarButton"};
		// Forced because visibility just changed: on opening, the list is drawn from the latest
		// problems even if none arrived while it was shut.
		_problemsButton.Toggled += on => {
			_problemsPanel.Visible = on;
			RefreshProblems(force: true);
		};
		_overlay = new OptionButton { FocusMode = Control.FocusModeEnum.None };
		_overlay.AddItem("Goods overlay: off");
		foreach (var good in Goods.All) {
			_overlay.AddItem($"Show {good}");
		}
		// Item 0 is "off" and item n is Goods.All[n - 1], so the first good is item 1.
		_overlay.ItemSelected += index
			=> OverlayChanged?.Invoke(index == 0 ? null : Goods.All[(int)index - 1]);
		_diplomacyButton = new Button {
			Text = "Diplomacy  P", ToggleMode = true, FocusMode = Control.FocusModeEnum.None,
			Visible = false, ThemeTypeVariation = "BarButton"}; // only while there is something to answer
		// Setting ButtonPressed from code also emits Toggled, so ToggleDiplomacy and SetDiplomacy
		// open and shut the panel through this same handler.
		_diplomacyButton.Toggled += on => {
			_diplomacyPanel.Visible = on;
			RefreshDiplomacy();
		};
		topRow.AddChild(_problemsButton);
		topRow.AddChild(_diplomacyButton);
		topRow.AddChild(_overlay);
		topRow.AddChild(_actions);
		_spells = new HBoxContainer {Visible = false}; // every spell a priest of yours knows
		topRow.AddChild(_spells);
		_message = new Label {
			ThemeTypeVariation = "MessageLabel",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			ClipText = true}; // the column's room is fixed: a long message doesn't grow it
		topRow.AddChild(_message);
		hud.AddChild(topRow);
		_stock = new Label {
			ThemeTypeVariation = "StockLabel",
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			MaxLinesVisible = 3,
			CustomMinimumSize = new Vector2(1, 0)}; // the column owns the width
		hud.AddChild(_stock);
		var statusRow = new HBoxContainer();
		_standings = new Label {ThemeTypeVariation = "StandingsLabel"};
		_status = new Label {
			ThemeTypeVariation = "StatusLabel",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			HorizontalAlignment = HorizontalAlignment.Right,
			ClipText = true};
		statusRow.AddChild(_standings);
		statusRow.AddChild(new Control {CustomMinimumSize = new Vector2(32, 0)}); // one full indent
		statusRow.AddChild(_status);
		_debug = new Label {Visible = false, ThemeTypeVariation = "DebugLabel"};
		_debug.HorizontalAlignment = HorizontalAlignment.Right;
		_debug.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
		// Grown up and to the left from its corner, so a long text stays on the screen.
		_debug.GrowHorizontal = Control.GrowDirection.Begin;
		_debug.GrowVertical = Control.GrowDirection.Begin;
		// The debug label's corner sits 132 pixels above the bottom and 8 from the right, level
		// with the lower edge of the selection band.
		_debug.OffsetBottom = -132;
		_debug.OffsetRight = -8;
		hud.AddChild(statusRow);
		bar.AddChild(hud);
		_frame.AddChild(bar);
		_frame.AddChild(_debug);
		// Added after the column and the bar, so the banner, host notice and selection band draw
		// above them.
		_frame.AddChild(BuildBanner());
		_frame.AddChild(BuildHostNotice());
		_frame.AddChild(BuildSelectionBar());

		// Right-hand building panel: anchored top right, 280 wide and growing to the left, hidden
		// until ShowBuilding gets text.
		_buildingPanel = new PanelContainer {
			Visible = false,
			CustomMinimumSize = new Vector2(280, 0),
			ThemeTypeVariation = "HudPanel"};
		_buildingPanel.SetAnchorsPreset(Control.LayoutPreset.TopRight);
		_buildingPanel.GrowHorizontal = Control.GrowDirection.Begin;
		// The span from -296 to -16 off the right edge gives the 280 pixels of its minimum width,
		// 16 from the edge.
		_buildingPanel.OffsetLeft = -296;
		_buildingPanel.OffsetRight = -16;
		_buildingPanel.OffsetTop = 8;
		var buildingColumn = new VBoxContainer();
		_buildingText = new Label {AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new Vector2(280, 0)}; // panel width
		var close = new Button {Text = "Close", FocusMode = Control.FocusModeEnum.None, SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd};
		// Close hides the panel first and then tells the subscribers.
		close.Pressed += () => {
			ShowBuilding(null);
			BuildingPanelClosed?.Invoke();
		};
		_demolish = new Button { Text = "Demolish", FocusMode = Control.FocusModeEnum.None };
		_demolish.Pressed += () => DemolishPressed?.Invoke();
		_priority = new Button { Text = "Priority", ToggleMode = true, FocusMode = Control.FocusModeEnum.None };
		_priority.Toggled += on => PriorityToggled?.Invoke(on);
		_active = new Button { Text = "Deactivate", FocusMode = Control.FocusModeEnum.None };
		// Sends the wanted state rather than the current one: while _isActive is true, a press
		// asks for deactivation.
		_active.Pressed += () => ActiveToggled?.Invoke(!_isActive);
		_moveArea = new Button { Text = "Move work area", FocusMode = Control.FocusModeEnum.None, TooltipText = "Then click where its worker should work."};
		_moveArea.Pressed += () => WorkAreaPressed?.Invoke(true);
		_resetArea = new Button { Text = "Reset area", FocusMode = Control.FocusModeEnum.None, TooltipText = "Back round the door (a farm's field in front of it)."};
		_resetArea.Pressed += () => WorkAreaPressed?.Invoke(false);
		var row = new HBoxContainer();
		row.AddChild(_demolish);
		row.AddChild(_priority);
		row.AddChild(_active);
		row.AddChild(_moveArea);
		row.AddChild(_resetArea);
		row.AddChild(close);
		buildingColumn.AddChild(_buildingText);
		buildingColumn.AddChild(BuildOrders());
		buildingColumn.AddChild(BuildTrade());
		// One recruiter button per rank, each beside its own price.
		var ranks = new HBoxContainer();
		ranks.AddChild(new Label {Text = "Recruit rank:"});
		// Ranks 1 to 3. Rank 1's tooltip shows no gold; the others show MilitaryRules.GoldForRank.
		for (int rank = 1; rank <= 3; rank++) {
			// Copied so each button sends its own rank; ShowBuilding later marks the current one
			// pressed without a signal.
			int chosen = rank;
			var button = new Button {
				Text = $"{rank}",
				ToggleMode = true,
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = rank == 1 ? "No gold" : $"{MilitaryRules.GoldForRank(rank)} gold each"};
			button.Pressed += () => RankChosen?.Invoke(chosen);
			ranks.AddChild(button);
			_rankButtons.Add(button);
		}
		buildingColumn.AddChild(_ranks = ranks);
		var dock = new HBoxContainer(); // in the column while a dock is what is shown
		dock.AddChild(new Label {Text = "Build:"});
		// One button per boat kind; only the warship's tooltip adds an iron cost.
		foreach (var (label, kind) in new[] {("Ferry", SettlerKind.Ferry),
			("Cargo boat", SettlerKind.CargoBoat), ("Warship", SettlerKind.Warship)}) {
			var boat = new Button {
				Text = label,
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = kind == SettlerKind.Warship
					? $"{DockRules.Planks(kind)} planks and {DockRules.Cost(kind, Good.Iron)} iron, crewed by a carrier. " +
						"Lying at a dock it loads stone to throw (up to 12); bowmen aboard shoot too."
					: $"{DockRules.Planks(kind)} planks, crewed by a carrier"};
			boat.Pressed += () => BoatOrdered?.Invoke(kind);
			dock.AddChild(boat);
			_boatButtons.Add(boat);
		}
		_expedition = new Button {
			Text = "Expedition",
			FocusMode = Control.FocusModeEnum.None,
			TooltipText = "Gathers the goods and people for a dock and a small tower, then a ferry lands them where you click: its pioneers stake land there."};
		_expedition.Pressed += () => ExpeditionPressed?.Invoke();
		// Helper for the garrison row: each button sends a fixed change, e.g. the swordsmen's −
		// and + send (-1, 0) and (1, 0).
		Button Step(string text, int swords, int bows, string tip) {
			var step = new Button {Text = text, FocusMode = Control.FocusModeEnum.None, TooltipText = tip};
			step.Pressed += () => GarrisonChanged?.Invoke(swords, bows);
			return step;
		}
		dock.AddChild(_expedition);
		buildingColumn.AddChild(_dock = dock);
		var garrison = new HBoxContainer();
		garrison.AddChild(new Label {Text = "Keep:"});
		garrison.AddChild(Step("−", -1, 0, "One swordsman fewer: he leaves as a free soldier"));
		garrison.AddChild(_garrisonSwords = new Label());
		garrison.AddChild(Step("+", 1, 0, "One swordsman more"));
		garrison.AddChild(Step("−", 0, -1, "One bowman fewer: he leaves as a free soldier"));
		garrison.AddChild(_garrisonBows = new Label());
		garrison.AddChild(Step("+", 0, 1, "One bowman more"));
		buildingColumn.AddChild(_garrison = garrison);
		// Attack: how many of the fighters in reach are sent.
		var attack = new HBoxContainer();
		attack.AddChild(new Label {Text = "Send"});
		// Starts at 1..1. ShowBuilding raises MaxValue to the number in reach, never below 1, so
		// the box keeps a valid value even when nobody can go.
		_attackCount = new SpinBox {MinValue = 1, MaxValue = 1, Value = 1, Rounded = true};
		// The number field takes focus only when clicked.
		_attackCount.GetLineEdit().FocusMode = Control.FocusModeEnum.Click;
		attack.AddChild(_attackCount);
		_attackOf = new Label();
		attack.AddChild(_attackOf);
		_attackButton = new Button {Text = "Attack", FocusMode = Control.FocusModeEnum.None};
		_attackButton.Pressed += () => AttackRequested?.Invoke((int)_attackCount.Value);
		attack.AddChild(_attackButton);
		buildingColumn.AddChild(_attack = attack);
		buildingColumn.AddChild(row);
		// Horizontal scrolling is off so the column keeps the panel's width; ShowBuilding sets the
		// scroll's height on every call.
		_buildingScroll = new ScrollContainer {HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled};
		_buildingScroll.AddChild(_buildingColumn = buildingColumn);
		_buildingPanel.AddChild(_buildingScroll);
		_frame.AddChild(_buildingPanel);

		_problemsPanel = new PanelContainer {
			Visible = false,
			Position = new Vector2(272, 8),
			ThemeTypeVariation = "HudPanel"};
		_problemsScroll = new ScrollContainer {
			CustomMinimumSize = new Vector2(420, 40),
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled};
		_problemsList = new VBoxContainer {SizeFlagsHorizontal = Control.SizeFlags.ExpandFill};
		_problemsScroll.AddChild(_problemsList);
		_problemsPanel.AddChild(_problemsScroll);
		_frame.AddChild(_problemsPanel);
		_diplomacyPanel = new PanelContainer {
			Visible = false,
			Position = new Vector2(704, 8),
			ThemeTypeVariation = "HudPanel"};
		_diplomacyList = new VBoxContainer();
		_diplomacyPanel.AddChild(_diplomacyList);
		_frame.AddChild(_diplomacyPanel);
		// Starting state: no tool chosen and the first tab open. OpenCategory(0) also hides the
		// tools of every other tab, which the loops above left visible.
		Select(-1);
		OpenCategory(0);
	}

	/// <summary>Opens or shuts the problems panel from anywhere.</summary>
	public void ToggleProblems()
		=> _problemsButton.ButtonPressed = !_problemsButton.ButtonPressed;

	/// <summary>The list says what is standing still, and picking a line reports it.</summary>
	public void SetProblems(IReadOnlyList<(int Id, string Text)> problems) {
		// Checked before _problems is overwritten. The count in the button text is refreshed on
		// every call, the list only on a change.
		bool changed = !problems.SequenceEqual(_problems);
		_problems = problems;
		_problemsButton.Text = $"Problems ({problems.Count})  B";
		if (changed) {
			RefreshProblems();
		}
	}

	private void RefreshProblems(bool force = false) {
		// A hidden panel is not redrawn; opening it forces a redraw from _problems.
		if (!_problemsPanel.Visible && !force) {
			return;
		}
		foreach (var child in _problemsList.GetChildren()) {
			child.QueueFree();
		}
		if (_problems.Count == 0) {
			_problemsList.AddChild(new Label {Text = "Nothing standing still."});
		}
		// 35 pixels per row, clamped to between one and ten rows. With 0 problems there is still
		// room for the placeholder line; 4 problems give 140 pixels, and 25 stop at 350 and
		// scroll.
		_problemsScroll.CustomMinimumSize = new Vector2(420, 35 * Math.Clamp(_problems.Count, 1, 10));
		// ResetSize lets the panel shrink back when the list gets shorter.
		_problemsPanel.ResetSize();
		foreach (var (id, text) in _problems) {
			var row = new Button {Text = text, Alignment = HorizontalAlignment.Left,
				FocusMode = Control.FocusModeEnum.None, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis};
			row.Pressed += () => ProblemPicked?.Invoke(id);
			_problemsList.AddChild(row);
		}
	}

	public void ToggleDiplomacy() {
		// A hidden button means there is nothing to answer, so the key does nothing then.
		if (_diplomacyButton.Visible) {
			_diplomacyButton.ButtonPressed = !_diplomacyButton.ButtonPressed;
		}
	}

	/// <summary>The open diplomatic questions and agreements, each with the answers that
	/// apply to it.</summary>
	public void SetDiplomacy(IReadOnlyList<DiplomacyRow> rows) {
		// Redrawn only on a change, so a reissued question doesn't rebuild the open panel.
		bool changed = rows.Count != _diplomacy.Count
			|| rows.Zip(_diplomacy).Any(pair => pair.First.Text != pair.Second.Text
				|| !pair.First.Actions.SequenceEqual(pair.Second.Actions));
		// Stored even when unchanged, so the next comparison and any later redraw use the newest
		// rows and their player numbers.
		_diplomacy = rows;
		_diplomacyButton.Visible = rows.Count > 0;
		// With nothing left to answer the button is released, and its Toggled handler then hides
		// the panel too.
		if (rows.Count == 0) {
			_diplomacyButton.ButtonPressed = false;
		}
		if (changed) {
			RefreshDiplomacy();
		}
	}

	private void RefreshDiplomacy() {
		// Drawn only while visible; the button's Toggled handler redraws it on opening.
		if (!_diplomacyPanel.Visible) {
			return;
		}
		foreach (var child in _diplomacyList.GetChildren()) {
			child.QueueFree();
		}
		foreach (var row in _diplomacy) {
			var line = new HBoxContainer();
			line.AddChild(new Label {Text = row.Text, CustomMinimumSize = new Vector2(300, 0)});
			foreach (var (label, action) in row.Actions) {
				var button = new Button {Text = label, FocusMode = Control.FocusModeEnum.None};
				// Copied per row so each answer goes to the player on its own line.
				int player = row.Player;
				button.Pressed += () => DiplomacyPicked?.Invoke(player, action);
				line.AddChild(button);
			}
			_diplomacyList.AddChild(line);
		}
		_diplomacyPanel.ResetSize(); // the panel shrink-wraps its children, to grow and to shrink
	}

	/// <summary>A good's stock shown on every building. None turns it off.</summary>
	public void SetOverlay(Good? good) {
		// OptionButton.Select doesn't emit ItemSelected, so the event is raised here by hand.
		// (int)good + 1 matches the items built in _Ready only while Goods.All lists goods in
		// their enum order.
		_overlay.Select(good.HasValue ? (int)good.Value + 1 : 0);
		OverlayChanged?.Invoke(good);
	}

	private void OpenCategory(int category) {
		// Tabs are set without signals, so this doesn't call back into OpenCategory.
		_category = category;
		for (int i = 0; i < _categoryButtons.Count; i++)
			_categoryButtons[i].SetPressedNoSignal(i == category);
		int first = FirstTool(category);
		// Shown are every action-row tool plus the open tab's tools that Offered allows for
		// _faction. With tab 2 open, that covers tools 14 to 18.
		for (int i = 0; i < _buttons.Count; i++)
			// The current category's own tools; the map commands on the bar always show.
			_buttons[i].Visible = _onBar.Contains(i)
				|| (i >= first && i < first + Categories[category].Tools.Length && Offered(i));
	}

	/// <summary>Chooses a tool, or chooses it back off when it already was.</summary>
	public void Select(int tool) {
		// Choosing the tool already chosen, or -1, leaves no tool chosen.
		SelectedTool = tool == SelectedTool ? -1 : tool;
		// The spell is cleared here without raising SpellChosen.
		if (SelectedTool >= 0 && SelectedSpell.HasValue) {
			// A tool cancels the pending spell.
			SelectedSpell = null;
			foreach (var (_, button) in _spellButtons) {
				button.SetPressedNoSignal(false);
			}
		}
		if (SelectedTool >= 0 && _categoryButtons.Count > 0) {
			// Open the chosen tool's own category.
			int category = 0;
			// FirstTool(category + 1) is where the next tab starts, so the loop stops at the tab
			// that ends after the tool. For tool 16, FirstTool(1) = 5 and FirstTool(2) = 14 are
			// passed but FirstTool(3) = 19 is not, giving tab 2, Mining.
			while (SelectedTool >= FirstTool(category + 1)) {
				category++;
			}
			if (category != _category) {
				OpenCategory(category);
			}
		}
		// Setting ButtonPressed emits Toggled, not Pressed, so this doesn't re-enter Select; every
		// button but the chosen one is released.
		for (int i = 0; i < _buttons.Count; i++)
			_buttons[i].ButtonPressed = i == SelectedTool;
	}

	private Control BuildOrders() {
		var column = new VBoxContainer();
		_orderQueue = new Label {AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(280, 0)}; // panel width
		column.AddChild(_orderQueue);
		// One "+ good" button per output, three to a row.
		_orderButtons = new GridContainer { Columns = 3 };
		column.AddChild(_orderButtons);
		var row = new HBoxContainer();
		var remove = new Button { Text = "Remove last", FocusMode = Control.FocusModeEnum.None };
		remove.Pressed += () => LastOrderRemoved?.Invoke();
		_ordersAuto = new Button { Text = "Automatic", ToggleMode = true, FocusMode = Control.FocusModeEnum.None };
		// Sends the button's new state: true means automatic orders.
		_ordersAuto.Toggled += on => OrderModeToggled?.Invoke(on);
		row.AddChild(remove);
		row.AddChild(_ordersAuto);
		column.AddChild(row);
		return _orders = column;
	}

	/// <summary>Gifts and offers: every partner to send to, any good for any, on one of three
	/// repeat rules; the agreements and the offer board above.</summary>
	private Control BuildTrade() {
		// From top to bottom: expansions, guards, agreements, offer board, then the gift form.
		var column = new VBoxContainer();
		_expansionList = new VBoxContainer();
		column.AddChild(_expansionList);
		var guards = new HBoxContainer();
		_guardsLabel = new Label {AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new Vector2(220, 0)};
		guards.AddChild(_guardsLabel);
		// dir is copied into delta for the closure: - sends -1 and + sends +1.
		foreach (var (text, dir) in new[] {("-", -1), ("+", 1)}) {
			int delta = dir;
			var step = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
			step.Pressed += () => GuardsChanged?.Invoke(delta);
			guards.AddChild(step);
		}
		column.AddChild(guards);
		_tradeList = new VBoxContainer();
		column.AddChild(_tradeList);
		column.AddChild(new Label {Text = "Offer board:"});
		_boardList = new VBoxContainer();
		column.AddChild(_boardList);
		var to = new HBoxContainer();
		to.AddChild(new Label {Text = "To"});
		_giftTo = new OptionButton {FocusMode = Control.FocusModeEnum.None};
		_giftTo.ItemSelected += _ => RefreshForm();
		to.AddChild(_giftTo);
		column.AddChild(to);
		var send = new HBoxContainer();
		send.AddChild(new Label {Text = "Give"});
		// Amount given is 1..8 and starts at 8. The amount asked back runs 0..8 and starts at 0,
		// so a fresh form is a gift.
		_giftAmount = Spin(1, 8, 8);
		send.AddChild(_giftAmount);
		_giftGood = GoodPicker(Good.Log);
		send.AddChild(_giftGood);
		column.AddChild(send);
		var for_ = new HBoxContainer();
		for_.AddChild(new Label {Text = "For"});
		_giftReturnAmount = Spin(0, 8, 0);
		for_.AddChild(_giftReturnAmount);
		_giftReturnGood = GoodPicker(Good.Iron);
		for_.AddChild(_giftReturnGood);
		column.AddChild(for_);
		_giftHint = new Label {Modulate = new Color(0.85f, 0.85f, 0.7f)};
		column.AddChild(_giftHint);
		var rule = new HBoxContainer();
		_giftRepeat = new OptionButton {FocusMode = Control.FocusModeEnum.None};
		_giftRepeat.AddItem("once");
		_giftRepeat.AddItem("5 times");
		_giftRepeat.AddItem("standing");
		// Keep-above applies only to a standing gift, item 2. The item order once, 5 times,
		// standing is what the GiftRepeat cast on Send relies on.
		_giftRepeat.ItemSelected += index => _giftKeep.Editable = index == 2; // standing
		rule.AddChild(_giftRepeat);
		rule.AddChild(new Label {Text = "keeping"});
		_giftKeep = Spin(0, 999, 20);
		// Off at first because the form starts on "once".
		_giftKeep.Editable = false;
		rule.AddChild(_giftKeep);
		column.AddChild(rule);
		var pace = new HBoxContainer();
		pace.AddChild(new Label {Text = "At most every"});
		// 0 to 3600 seconds, in steps of 10.
		_giftInterval = Spin(0, 3600, 0);
		_giftInterval.Step = 10;
		_giftInterval.Suffix = "s";
		pace.AddChild(_giftInterval);
		column.AddChild(pace);
		var row = new HBoxContainer();
		_giftSend = new Button {Text = "Send", FocusMode = Control.FocusModeEnum.None};
		_giftSend.Pressed += () => {
			// Out of range, including before ShowTrade has filled the receivers, nothing is sent.
			// Goods are read from Goods.All by picker index, in the same order GoodPicker listed
			// them.
			if (_giftTo.Selected >= 0 && _giftTo.Selected < _giftReceivers.Count) {
				OfferRequested?.Invoke(new(_giftReceivers[_giftTo.Selected], Goods.All[_giftGood.Selected],
					(int)_giftAmount.Value, (GiftRepeat)_giftRepeat.Selected, (int)_giftKeep.Value,
					(int)_giftInterval.Value, Goods.All[_giftReturnGood.Selected], (int)_giftReturnAmount.Value));
			}
		};
		// Any number change redraws the hint and the Send label. The value set in the initializer
		// comes before the handler is attached.
		SpinBox Spin(int min, int max, int value) {
			var spin = new SpinBox {MinValue = min, MaxValue = max, Value = value, Rounded = true};
			spin.GetLineEdit().FocusMode = Control.FocusModeEnum.Click;
			spin.ValueChanged += _ => RefreshForm();
			return spin;
		}
		OptionButton GoodPicker(Good selected) {
			var pick = new OptionButton {FocusMode = Control.FocusModeEnum.None};
			foreach (var good in Goods.All) {
				pick.AddItem(good.ToString());
			}
			// Selects by enum value, which equals the item index only while Goods.All is in enum
			// order.
			pick.Select((int)selected);
			pick.ItemSelected += _ => RefreshForm();
			return pick;
		}
		row.AddChild(_giftSend);
		var diplomacy = new Button {Text = "Diplomacy", FocusMode = Control.FocusModeEnum.None};
		diplomacy.Pressed += ToggleDiplomacy;
		row.AddChild(diplomacy);
		column.AddChild(row);
		// First fill of the hint, now that _giftHint and _giftSend exist.
		RefreshForm();
		return _trade = column;
	}

	/// <summary>The gift form tells what it comes to before it is sent; nothing asked back
	/// leaves the send button a plain 'Send', unless it goes to anyone.</summary>
	private void RefreshForm() {
		if (_giftHint is null || _giftSend is null) {
			return; // BuildTrade is still running: it fills the hint in at its end.
		}
		int returnAmount = (int)_giftReturnAmount.Value;
		// Nothing asked back makes it a gift: the return-good picker is greyed out and TradeRules
		// is not consulted.
		bool free = returnAmount == 0;
		_giftReturnGood.Disabled = free;
		_giftHint.Text = free
			? "A gift: nothing comes back"
			// What the trade agrees to, before the partner judges it.
			: TradeView.Hint(TradeRules.Judge(Goods.All[_giftGood.Selected], (int)_giftAmount.Value,
				Goods.All[_giftReturnGood.Selected], returnAmount));
		// True only when the selected receiver is the final "anyone" item.
		bool anyone = _giftTo.Selected >= 0 && _giftTo.Selected < _giftReceivers.Count
			&& _giftReceivers[_giftTo.Selected] == TradeRules.AnyPlayer;
		// Nothing back to player 3 reads Send. Nothing back to anyone, or 2 iron back to anyone,
		// reads Offer.
		_giftSend.Text = free && !anyone ? "Send" : "Offer";
	}

	private void ShowTrade(IReadOnlyList<ExpansionRow> expansions, string guards,
			IReadOnlyList<TradeRow> rows, IReadOnlyList<TradeRow> board,
			IReadOnlyList<int> partners) {
		// The guards text is set on every call; each list below rebuilds only when its rows differ
		// or its container is still empty.
		_guardsLabel.Text = guards;
		// The empty-container check makes the first call draw. With no expansions the container
		// stays empty, so this list is rebuilt on every call.
		if (!expansions.SequenceEqual(_expansionRows) || _expansionList.GetChildCount() == 0) {
			_expansionRows = expansions;
			foreach (var child in _expansionList.GetChildren()) {
				child.QueueFree();
			}
			foreach (var row in expansions) {
				var line = new HBoxContainer();
				line.AddChild(new Label {Text = row.Text, AutowrapMode = TextServer.AutowrapMode.WordSmart,
					CustomMinimumSize = new Vector2(220, 0)});
				if (row.CanBuild) {
					var grant = new Button { Text = "Build", FocusMode = Control.FocusModeEnum.None };
					// Copied for the closure so each Build button asks for its own type.
					var type = row.Type;
					grant.Pressed += () => ExpandRequested?.Invoke(type);
					line.AddChild(grant);
				}
				_expansionList.AddChild(line);
			}
		}
		if (!rows.SequenceEqual(_tradeRows) || _tradeList.GetChildCount() == 0) {
			_tradeRows = rows;
			FillRows(_tradeList, rows, "No agreements.");
		}
		if (!board.SequenceEqual(_boardRows) || _boardList.GetChildCount() == 0) {
			_boardRows = board;
			FillRows(_boardList, board, "No offers.");
		}
		// Only when the list of partners has changed.
		if (!partners.SequenceEqual(_giftPartners)) {
			_giftPartners = partners;
			// The last receiver is anyone at all.
			int[] receivers = [.. partners, TradeRules.AnyPlayer];
			// The receivers and the _giftTo items share one order, so _giftTo.Selected indexes
			// straight into _giftReceivers, with "anyone" always last.
			_giftReceivers = receivers;
			_giftTo.Clear();
			foreach (int partner in partners) {
				_giftTo.AddItem($"player {partner}");
			}
			_giftTo.AddItem("anyone");
			// The receivers changed, so the Send/Offer label may change too.
			RefreshForm();
		}
	}

	/// <summary>
	/// Rebuilds every time; callers decide when. An empty list shows the none text, which also
	/// keeps the container non-empty, so ShowTrade's empty check doesn't redraw it again.
	/// </summary>
	private void FillRows(VBoxContainer list, IReadOnlyList<TradeRow> rows, string none) {
		foreach (var child in list.GetChildren()) {
			child.QueueFree();
		}
		if (rows.Count == 0) {
			list.AddChild(new Label {Text = none});
		}
		foreach (var row in rows) {
			var line = new HBoxContainer();
			line.AddChild(new Label {Text = row.Text, AutowrapMode = TextServer.AutowrapMode.WordSmart,
				CustomMinimumSize = new Vector2(220, 0)});
			foreach (var (label, action) in row.Actions) {
				var button = new Button { Text = label, FocusMode = Control.FocusModeEnum.None };
				// Row id copied so each button acts on its own row.
				int id = row.Id;
				button.Pressed += () => TradeActed?.Invoke(id, action);
				line.AddChild(button);
			}
			list.AddChild(line);
		}
	}

	public Faction Faction { get; set; }

	/// <summary>One button per good the workshop makes for the player's faction.</summary>
	private void ShowOrderButtons(BuildingType workshop) {
		// Same workshop and same Faction: the existing buttons stay.
		if (_orderButtonsFor == workshop && _orderButtonsFaction == Faction) {
			return;
		}
		_orderButtonsFor = workshop;
		_orderButtonsFaction = Faction;
		foreach (var child in _orderButtons.GetChildren()) {
			child.QueueFree();
		}
		// Only outputs that FactionRules lets the current Faction make get a button, each raising
		// OrderQueued with its good.
		foreach (var good in ProductionRules.For(workshop).Outputs.Where(g => FactionRules.CanMake(g, Faction))) {
			var button = new Button { Text = $"+ {good}", FocusMode = Control.FocusModeEnum.None };
			button.Pressed += () => OrderQueued?.Invoke(good);
			_orderButtons.AddChild(button);
		}
	}

	/// <summary>The building panel: none hides it; each optional part shows only when given.</summary>
	public void ShowBuilding(string text, bool canDemolish = false, bool? priority = null, bool? active = null,
			(BuildingType Workshop, IReadOnlyList<Good> Queue, bool Auto)? orders = null,
			int? recruitRank = null, int? attackers = null,
			(IReadOnlyList<ExpansionRow> Expansions, string Guards, IReadOnlyList<TradeRow> Rows,
				IReadOnlyList<TradeRow> Board, IReadOnlyList<int> Partners)? trade = null,
			bool? workArea = null, (int Swords, int Bows)? garrison = null, bool? dock = null,
			bool expeditionFree = false, bool site = false) {
		// The dock row and the expedition button are set before the null check, so they change
		// even when the panel is being hidden. A null dock hides the row; false shows it with the
		// boat buttons disabled.
		_dock.Visible = dock.HasValue;
		foreach (var boat in _boatButtons) {
			boat.Disabled = dock == false;
		}
		_expedition.Disabled = !expeditionFree;
		// Null text hides the panel and leaves every other part as it was.
		_buildingPanel.Visible = text != null;
		if (text == null) {
			return;
		}
		_trade.Visible = trade.HasValue;
		if (trade is {} shown) {
			ShowTrade(shown.Expansions, shown.Guards, shown.Rows, shown.Board, shown.Partners);
		}
		_attack.Visible = attackers.HasValue;
		if (attackers is int reach) {
			// With 5 in reach the box runs 1..5. With 0 in reach it stays at 1..1 and Attack is
			// disabled.
			_attackCount.MaxValue = Math.Max(1, reach);
			_attackOf.Text = $"of {reach} in reach";
			_attackButton.Disabled = reach == 0;
		}
		_buildingText.Text = text;
		_demolish.Visible = canDemolish;
		_priority.Visible = priority.HasValue;
		if (priority is bool first) {
			_priority.SetPressedNoSignal(first);
		}
		_active.Visible = active.HasValue;
		if (active is bool isActive) {
			_isActive = isActive;
			// A construction site reads Pause or Resume; a finished building reads Deactivate or
			// Activate.
			_active.Text = site ? (isActive ? "Pause" : "Resume") : (isActive ? "Deactivate" : "Activate");
		}
		_moveArea.Visible = workArea.HasValue;
		// Null hides both buttons, false shows only Move, and true adds Reset.
		_resetArea.Visible = workArea == true;
		_garrison.Visible = garrison.HasValue;
		if (garrison is {} kept) {
			_garrisonSwords.Text = $"{kept.Swords} swordsmen";
			_garrisonBows.Text = $"{kept.Bows} bowmen";
		}
		_ranks.Visible = recruitRank.HasValue;
		for (int i = 0; i < _rankButtons.Count; i++) {
			// recruitRank 2 presses only the second button; null releases all three.
			_rankButtons[i].SetPressedNoSignal(recruitRank == i + 1);
		}
		_orders.Visible = orders.HasValue;
		if (orders is {} queued) {
			ShowOrderButtons(queued.Workshop);
			// The lowercased workshop name plus s, e.g. Toolsmith gives "toolsmiths".
			string workers = queued.Workshop.ToString().ToLowerInvariant() + "s";
			// An empty queue gets a second line only in manual mode.
			_orderQueue.Text = (queued.Queue.Count == 0
					? "Queue (all " + workers + "): empty"
					: "Queue (all " + workers + "): " + string.Join(", ", queued.Queue))
				+ (queued.Queue.Count == 0 && !queued.Auto ? "\nManual: " + workers + " wait for orders" : "");
			_ordersAuto.SetPressedNoSignal(queued.Auto);
		}
		// Tall enough for the column, but never past the bar at the bottom.
		float room = GetViewport().GetVisibleRect().Size.Y - _buildingPanel.OffsetTop - HudTheme.BarHeight - 16;
		// The height is the column's own minimum, capped by the room between the panel's top
		// offset and the bar, less a 16-pixel gap. With a 720-pixel viewport the cap is 696 minus
		// BarHeight; past that the column scrolls.
		_buildingScroll.CustomMinimumSize = new Vector2(0, Mathf.Min(_buildingColumn.GetCombinedMinimumSize().Y, room));
	}

	public void SetStock(string text) {
		_stock.Text = text;
	}

	/// <summary>Shows or hides the build menu; a faction's own buildings take their names and icons.</summary>
	public void ShowBuildBar(bool show, bool sandbox, Faction faction = default) {
		// Relabelling runs only when the faction changes, so a first call with the default faction
		// keeps the names built in _Ready.
		if (faction != _faction) {
			_faction = faction;
			for (int i = 0; i < Tools.Length; i++) {
				// Action-row tools have no entry and are skipped.
				if (_entries[i] is {} entry) {
					var own = FactionRules.Own(entry.Type, faction);
					// Keeps the leading key number: "4 Sawmill" stays "4 " plus the faction's name
					// for its own type, or the tool's label when the faction builds the same type.
					entry.Name.Text = entry.Name.Text.Split(' ')[0] + " " + (own != entry.Type ? FactionLabel(own) : Tools[i].Label);
					entry.Icon.Texture = HudIcons.Building(own);
					entry.Icon.Visible = entry.Icon.Texture != null;
				}
			}
			// Offered depends on _faction, so the open tab's visibility is recomputed.
			OpenCategory(_category);
		}
		_menu.Visible = show;
		_actions.Visible = show;
		_sandbox = sandbox;
		// Only the tab button is hidden; _sandbox also decides whether NextCategory's cycle
		// includes the last tab.
		_categoryButtons[^1].Visible = sandbox;
	}

	/// <summary>
	/// Tools with no building are always offered; others only if the faction can build its own
	/// version of the type.
	/// </summary>
	private bool Offered(int tool)
		=> Tools[tool].Building is {} building
			? FactionRules.CanBuild(FactionRules.Own(building, _faction), _faction)
			: true;

	/// <summary>
	/// Display names for faction-specific building types; any other type shows its enum name.
	/// </summary>
	private static string FactionLabel(BuildingType type) => type switch {
		BuildingType.GoatRanch => "Goat ranch",
		BuildingType.GoatButcher => "Goat butcher",
		BuildingType.SunflowerFarm => "Sunflower farm",
		BuildingType.OilPress => "Oil press",
		BuildingType.FireTemple => "Fire temple",
		BuildingType.HorseRanch => "Horse ranch",
		BuildingType.HorseButcher => "Horse butcher",
		BuildingType.MilkingYard => "Milking yard",
		BuildingType.SteppeTemple => "Sky temple",
		_ => type.ToString()};

	public Spell? SelectedSpell { get; private set; }

	/// <summary>A button per spell your priests know, with its count; one that isn't ready
	/// is disabled unless it is the chosen one.</summary>
	public void SetSpells(IReadOnlyList<(Spell Spell, int Count, bool Ready)> spells, bool havePriests) {
		// Visibility follows havePriests alone, whatever the list holds.
		_spells.Visible = havePriests;
		// Buttons are rebuilt only when the spells or their order change; counts and readiness are
		// updated below on every call.
		if (!_spellButtons.Select(b => b.Spell).SequenceEqual(spells.Select(s => s.Spell))) {
			foreach (var (_, button) in _spellButtons) {
				button.QueueFree();
			}
			_spellButtons.Clear();
			// Added on the first rebuild; the label stays, so later rebuilds find children and
			// skip this.
			if (_spells.GetChildCount() == 0) {
				_spells.AddChild(new Label {Text = "Spells:"});
			}
			foreach (var (spell, _, _) in spells) {
				var button = new Button {ToggleMode = true, FocusMode = Control.FocusModeEnum.None};
				// User toggles go through SelectSpell: pressing picks the spell, and releasing a
				// pressed one picks none.
				button.Toggled += on => SelectSpell(on ? spell : null);
				_spells.AddChild(button);
				_spellButtons.Add((spell, button));
			}
		}
		for (int i = 0; i < spells.Count; i++) {
			var (spell, count, ready) = spells[i];
			_spellButtons[i].Button.Text = $"{SpellRules.Name(spell)} ({count})";
			// A spell that isn't ready is disabled unless it is the chosen one, so a chosen spell
			// can still be picked off.
			_spellButtons[i].Button.Disabled = !ready && SelectedSpell != spell;
		}
	}

	public void SelectSpell(Spell? spell) {
		SelectedSpell = spell;
		foreach (var (kind, button) in _spellButtons) {
			// Set without signals so the Toggled handler isn't entered again.
			button.SetPressedNoSignal(kind == spell);
		}
		if (spell.HasValue) {
			// Drops any chosen tool; Select(-1) always leaves none chosen.
			Select(-1);
		}
		// Raised both for picking and for clearing; null means ordinary clicking again.
		SpellChosen?.Invoke(spell);
	}

	public void SetStatus(string text, string debug = "") {
		_status.Text = text;
		_debug.Text = debug;
	}

	public void ToggleDebug() {
		_debug.Visible = !_debug.Visible;
	}

	/// <summary>A build button's face: icon, name and a cost line under it.</summary>
	private static (Label Name, Label Cost, TextureRect Icon, BuildingType Type)? BuildEntry(Button button, string name, BuildingType? type) {
		// The margin and everything in it ignore the mouse, so clicks reach the button beneath.
		var margin = new MarginContainer {MouseFilter = Control.MouseFilterEnum.Ignore};
		margin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		margin.AddThemeConstantOverride("margin_left", 6);
		margin.AddThemeConstantOverride("margin_right", 6);
		var row = new HBoxContainer {MouseFilter = Control.MouseFilterEnum.Ignore};
		var icon = new TextureRect {
			MouseFilter = Control.MouseFilterEnum.Ignore,
			CustomMinimumSize = new Vector2(32, 32),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			Texture = type is {} building ? HudIcons.Building(building) : null};
		// With no icon for the type, or no type, the icon is hidden and takes no room in the row.
		icon.Visible = icon.Texture != null;
		var text = new VBoxContainer {MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center};
		text.AddThemeConstantOverride("separation", 0);
		var label = new Label {Text = name, MouseFilter = Control.MouseFilterEnum.Ignore, ThemeTypeVariation = "EntryName"};
		var cost = new Label {MouseFilter = Control.MouseFilterEnum.Ignore, ThemeTypeVariation = "CostLabel"};
		text.AddChild(label);
		text.AddChild(cost);
		row.AddChild(icon);
		row.AddChild(text);
		margin.AddChild(row);
		button.AddChild(margin);
		// At least 44 pixels tall, above the icon's 32.
		button.CustomMinimumSize = new Vector2(0, 44);
		// A tool with no building still needs a type in the tuple; Stonecutter only fills the slot, and
		// SetCosts skips such entries by checking the tool's Building instead.
		return (label, cost, icon, type ?? BuildingType.Stonecutter);
	}

	/// <summary>Each building's price, dimmed where it can't be paid.</summary>
	public void SetCosts(Func<BuildingType, (BuildingCost Cost, bool Affordable)> entry) {
		// Looked up through _frame, which carries the HUD theme, under the BuildButton type.
		var unaffordable = _frame.GetThemeColor("unaffordable", "BuildButton");
		for (int i = 0; i < _entries.Count; i++) {
			// Skips the null action-row slots and tools with no building, such as the carrier
			// spawner.
			if (_entries[i] is {} shown && Tools[i].Building.HasValue) {
				var (cost, affordable) = entry(shown.Type);
				shown.Cost.Text = BuildMenu.CostText(cost);
				// Name and cost are tinted together: white when affordable, the theme's
				// unaffordable colour otherwise.
				shown.Name.Modulate = shown.Cost.Modulate = affordable ? Colors.White : unaffordable;
			}
		}
	}

	public void SetStandings(string text) {
		_standings.Text = text;
		// Empty text hides the label; the spacer after it stays.
		_standings.Visible = text.Length > 0;
	}

	public void ShowBanner(string text) {
		// Null hides the banner; any string, even an empty one, shows it.
		_banner.Visible = text != null;
		_bannerText.Text = text ?? "";
	}

	private Control BuildBanner() {
		var holder = new CenterContainer {MouseFilter = Control.MouseFilterEnum.Ignore};
		holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_banner = new PanelContainer {Visible = false};
		var column = new VBoxContainer {Alignment = BoxContainer.AlignmentMode.Center};
		_bannerText = new Label {HorizontalAlignment = HorizontalAlignment.Center};
		_bannerText.AddThemeFontSizeOverride("font_size", 40);
		var keep = new Button {Text = "Keep watching", FocusMode = Control.FocusModeEnum.None};
		// Keep watching only hides the banner and raises nothing; a later ShowBanner can show it
		// again.
		keep.Pressed += () => _banner.Visible = false;
		var menu = new Button {Text = "Back to menu", FocusMode = Control.FocusModeEnum.None};
		// Leaving the game is left to MenuPressed's subscribers.
		menu.Pressed += () => MenuPressed?.Invoke();
		var buttons = new HBoxContainer {Alignment = BoxContainer.AlignmentMode.Center};
		buttons.AddChild(keep);
		buttons.AddChild(menu);
		column.AddChild(_bannerText);
		column.AddChild(buttons);
		_banner.AddChild(column);
		holder.AddChild(_banner);
		return holder;
	}

	public void SetMessage(string text) {
		_message.Text = text;
	}

	public void ShowHostNotice(string text, string offer = null) {
		// Null text hides the notice; a null offer hides the button, whose label is the offer
		// text.
		_hostNotice.Visible = text != null;
		_hostNoticeText.Text = text ?? "";
		_continueAsHost.Visible = offer != null;
		_continueAsHost.Text = offer ?? "";
	}

	private Control BuildHostNotice() {
		_hostNotice = new PanelContainer {Visible = false, ThemeTypeVariation = "HudPanel"};
		_hostNotice.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
		// Anchored top centre and growing both ways, so the notice stays centred as its text
		// widens.
		_hostNotice.GrowHorizontal = Control.GrowDirection.Both;
		_hostNotice.OffsetTop = 12;
		var column = new VBoxContainer {Alignment = BoxContainer.AlignmentMode.Center};
		_hostNoticeText = new Label {HorizontalAlignment = HorizontalAlignment.Center};
		_hostNoticeText.AddThemeFontSizeOverride("font_size", 20);
		_continueAsHost = new Button {
			Visible = false,
			FocusMode = Control.FocusModeEnum.None,
			SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter};
		_continueAsHost.Pressed += () => ContinueAsHostPressed?.Invoke();
		column.AddChild(_hostNoticeText);
		column.AddChild(_continueAsHost);
		_hostNotice.AddChild(column);
		return _hostNotice;
	}
}
