/*
 * Builds the game's main menu in code as a Godot canvas layer: a centred panel with a title, a
 * version line, five tabs of options, an error label and a quit button. Each tab lays its fields
 * out as label-and-field rows in a two-column grid through small shared helpers. Its start button
 * hands a Session factory to StartRequested rather than building the session itself, so the
 * subscriber decides when to run it and can report failures back through ShowError. The injected
 * userPath function maps the replay and recording paths typed in, and the tabs with a map also get
 * a preview that is redrawn on a timer.
 */
using System.Linq;
using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// <summary>The main menu: start a solo game, host or join a match, or replay one.</summary>
public partial class MainMenu(System.Func<string, string> userPath) : CanvasLayer
{
    /// <summary>
    /// With no path function given, typed paths are passed on exactly as entered.
    /// </summary>
    private MainMenu() : this(path => path) { }

    // The label under the tabs shows the last error back (an address that would not
    // connect, a replay that would not read).
    private Label _error = null!;

    /// <summary>Raised with a way of building the session once an option is picked.</summary>
    public event System.Action<System.Func<Session>>? StartRequested;

    /// <summary>Raised when the building editor is asked for.</summary>
    public event System.Action? EditorRequested;

    /// <summary>Shows a failure the start could not report itself.</summary>
    public void ShowError(string message) => _error.Text = message;

    /// <summary>
    /// _error is assigned only here, so ShowError can be used only after this has run.
    /// </summary>
    public override void _Ready()
    {
        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(center);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(560, 0) };
        center.AddChild(panel);

        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, 18);
        panel.AddChild(margin);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 12);
        margin.AddChild(column);

        var title = new Label { Text = "Waywrights", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 40);
        column.AddChild(title);

        // Takes the first informational version attribute through a list pattern; when the
        // assembly has none the label reads just "version " with nothing after it.
        string version = typeof(MainMenu).Assembly.GetCustomAttributes(
            typeof(System.Reflection.AssemblyInformationalVersionAttribute), false) is [
                System.Reflection.AssemblyInformationalVersionAttribute v, ..] ? v.InformationalVersion : "";
        column.AddChild(new Label
        {
            Text = "version " + version,
            HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = new Color(1, 1, 1, 0.6f),
        });

        // The tabs appear in the order they are added, and each takes its title from the node Name
        // set in Tab.
        var tabs = new TabContainer { CustomMinimumSize = new Vector2(0, 300) };
        column.AddChild(tabs);
        tabs.AddChild(SinglePlayerTab());
        tabs.AddChild(HostTab());
        tabs.AddChild(JoinTab());
        tabs.AddChild(ReplayTab());
        tabs.AddChild(ToolsTab());

        // Sits below the tabs and is cleared each time a start button is pressed.
        _error = new Label { Modulate = new Color(1, 0.6f, 0.5f) };
        _error.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(_error);

        var quit = new Button { Text = "Quit" };
        quit.Pressed += () => GetTree().Quit();
        column.AddChild(quit);
    }

    private Control SinglePlayerTab()
    {
        var (tab, grid) = Tab("Single player");
        var size = MapSizeField(grid);
        var shape =
            Choice(grid, "Map shape", [.. LobbyChoices.MapShapes], 0);
        var map = MapKindField(grid);
        var faction =
            Choice(grid, "Your people", [.. LobbyChoices.Factions.Select(f => f.Label)], 0);
        // Allows zero to seven opponents.
        var bots = Number(grid, "Opponents", 1, 0, 7);
        var level = Choice(grid, "Opponent level", ["Easy", "Normal", "Hard"], 1);
        var botFaction = Choice(
            grid, "Their people", ["Mixed", .. LobbyChoices.Factions.Select(f => f.Label)], 0);
        var (mode, good, count) = WinFields(grid);
        var seed = Number(grid, "Map seed", 1, 1, 999999);
        var spectate = Check(grid, "Only watch the AI players");
        var record = Text(grid, "Record replay to", "", "leave empty to not record");
        Preview(tab, grid, () =>
        {
            // The Max keeps at least one seat when watching with no opponents: 0 bots while
            // watching previews 1, and 3 bots while playing previews 4.
            var (width, height) = LobbyChoices.MapDimensions(size.Selected, shape.Selected);
            // Watching shows only the AI players; playing adds the player's own seat.
            return (width, height, spectate.ButtonPressed
                ? System.Math.Max(1, (int)bots.Value) : (int)bots.Value + 1,
                (ulong)seed.Value, LobbyChoices.MapKinds[map.Selected].Kind);
        });
        // The factory captures the controls rather than their values, so the settings are read
        // when the subscriber calls it, not when the button is pressed.
        StartButton(tab, "Start", () =>
        {
            var (width, height) = LobbyChoices.MapDimensions(size.Selected, shape.Selected);
            // Casting the level index to AiLevel ties the menu order Easy, Normal, Hard to the
            // enum's numeric order.
            return Session.Start(new LocalGame(
                Width: width, Height: height,
                Bots: (int)bots.Value, Seed: (ulong)seed.Value,
                Name: "You", Spectate: spectate.ButtonPressed, RecordPath: OptionalPath(record.Text),
                Match: Match(mode, good, count), BotLevel: (AiLevel)level.Selected,
                Faction: LobbyChoices.Factions[faction.Selected].Faction, BotFaction: BotFaction(botFaction),
                Map: LobbyChoices.MapKinds[map.Selected].Kind));
        });
        return tab;
    }

    private Control HostTab()
    {
        var (tab, grid) = Tab("Host");
        var name = Text(grid, "Your name", "Host");
        var port = Number(grid, "UDP port", 7777, 1024, 65535);
        // Seats run from one to seven and AI opponents from zero to six, so the largest game
        // previews 1 + 7 + 6 = 14 participants.
        var seats = Number(grid, "Seats for others", 1, 1, 7);
        var faction =
            Choice(grid, "Your people", [.. LobbyChoices.Factions.Select(f => f.Label)], 0);
        var bots = Number(grid, "AI opponents", 0, 0, 6);
        var level = Choice(grid, "AI level", ["Easy", "Normal", "Hard"], 1);
        var botFaction = Choice(
            grid, "AI people", ["Mixed", .. LobbyChoices.Factions.Select(f => f.Label)], 0);
        var size = MapSizeField(grid);
        var shape =
            Choice(grid, "Map shape", [.. LobbyChoices.MapShapes], 0);
        var map = MapKindField(grid);
        var (mode, good, count) = WinFields(grid);
        var seed = Number(grid, "Map seed", 1, 1, 999999);
        var record = Text(grid, "Record replay to", "", "leave empty to not record");
        var share = Check(grid, "Share a join code");
        Preview(tab, grid, () =>
        {
            var (width, height) = LobbyChoices.MapDimensions(size.Selected, shape.Selected);
            // The host's own seat is counted along with the remote seats and bots: 2 seats and 3
            // bots preview 6.
            return (width, height,
                1 + (int)seats.Value + (int)bots.Value, (ulong)seed.Value,
                LobbyChoices.MapKinds[map.Selected].Kind);
        });
        // Added after Preview, this row still lands in the grid, because Preview moved the grid
        // itself into the row. It starts ticked.
        var open = Check(grid, "Ask my router to open the port");
        open.ButtonPressed = true;
        tab.AddChild(new Label
        {
            Text =
                "You get a lobby: others join with your address and port, and you start when they're ready " +
                "(you can change all this there too). For players outside your network the UDP port must " +
                "reach this PC: the game asks your router to open it while the game runs (UPnP or " +
                "NAT-PMP) and tells you in the lobby whether it did; if not, forward the port yourself or " +
                "use a dedicated server. A join code saves others typing your address: it lists this " +
                "game's public address with link.example while the game is open, for anyone who " +
                "has the code.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Modulate = new Color(1, 1, 1, 0.7f),
        });
        StartButton(tab, "Host game", () =>
        {
            var (width, height) = LobbyChoices.MapDimensions(size.Selected, shape.Selected);
            return Session.Start(new LocalGame(
                Width: width, Height: height,
                Bots: (int)bots.Value, Seed: (ulong)seed.Value, Name: Name(name.Text, "Host"),
                Lobby: true, RemoteSeats: (int)seats.Value, ListenPort: (int)port.Value,
                RecordPath: OptionalPath(record.Text), Match: Match(mode, good, count),
                BotLevel: (AiLevel)level.Selected, Faction: LobbyChoices.Factions[faction.Selected].Faction,
                BotFaction: BotFaction(botFaction),
                Map: LobbyChoices.MapKinds[map.Selected].Kind,
                ShareCode: share.ButtonPressed,
                OpenPort: open.ButtonPressed));
        });
        return tab;
    }

    private Control ToolsTab()
    {
        // The grid from Tab stays empty here, and the button and note are stacked below it.
        var (tab, _) = Tab("Tools");
        var editor = new Button { Text = "Building editor" };
        // Raises only EditorRequested; no session factory is involved.
        editor.Pressed += () => EditorRequested?.Invoke();
        tab.AddChild(editor);
        tab.AddChild(new Label
        {
            Text =
                "Footprints and doors of the buildings, saved into the game's data files (from a copy " +
                "of the game's source).",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Modulate = new Color(1, 1, 1, 0.7f),
        });
        return tab;
    }

    private Control JoinTab()
    {
        var (tab, grid) = Tab("Join");
        var address = Text(grid, "Join code or address", "", "a code like K7M2XQ, host:port (UDP) or wss://host:port");
        var name = Text(grid, "Your name", "Player");
        var spectate = Check(grid, "Join as a spectator");
        var pin = Text(grid, "Certificate fingerprint", "", "wss:// with a self-signed certificate only");
        StartButton(tab, "Join", () =>
            Session.Join(address.Text.Trim(), Name(name.Text, "Player"), default, spectate: spectate.ButtonPressed, pin: pin.Text));
        return tab;
    }

    private Control ReplayTab()
    {
        var (tab, grid) = Tab("Replay");
        var path = Text(grid, "Replay file", "replays/", "path to a .stlr file");
        // The path is trimmed, then mapped through userPath; the field starts out as "replays/".
        StartButton(tab, "Watch", () => Session.Replay(userPath(path.Text.Trim())));
        return tab;
    }

    /// <summary>Shows what the chosen settings would make, beside the option grid, redrawn on a short timer.</summary>
    private static void Preview(
        VBoxContainer tab, GridContainer grid,
        System.Func<(int width, int height, int participants, ulong seed, MapKind kind)> settings)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 24);
        // The grid is taken out of the tab and placed in a row that becomes the tab's first child,
        // so the preview sits to the right of the fields and above anything added later, such as
        // the start button.
        tab.RemoveChild(grid);
        tab.AddChild(row);
        tab.MoveChild(row, 0);
        row.AddChild(grid);
        var map = new MapPreview { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddChild(map);
        // The timer is a child of the preview, so it goes away with it. Every 0.25 seconds it
        // re-reads the current fields and redraws.
        var timer = new Timer { WaitTime = 0.25, Autostart = true };
        timer.Timeout += () => { var s = settings(); map.Show(s.width, s.height, s.participants, s.seed, s.kind); };
        map.AddChild(timer);
        // The first draw happens at once, so the preview does not stay blank for the first tick.
        var first = settings();
        map.Show(first.width, first.height, first.participants, first.seed, first.kind);
    }

    /// <summary>
    /// Blank or whitespace text gives null, which the start call takes as no recording; any other
    /// text is trimmed and mapped through userPath.
    /// </summary>
    private string? OptionalPath(string text) =>
        string.IsNullOrWhiteSpace(text) ? null : userPath(text.Trim());

    /// <summary>
    /// Whitespace-only text counts as empty and gets the fallback.
    /// </summary>
    private static string Name(string text, string fallback) =>
        string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();

    private void StartButton(VBoxContainer tab, string text, System.Func<Session> create)
    {
        var button = new Button { Text = text, SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
            CustomMinimumSize = new Vector2(140, 0) };
        button.Pressed += () =>
        {
            // The old error is cleared before the new attempt, so a stale message does not outlive
            // it. With no subscriber the press does nothing more.
            _error.Text = "";
            StartRequested?.Invoke(create);
        };
        tab.AddChild(button);
    }

    private static (VBoxContainer tab, GridContainer grid) Tab(string name)
    {
        // The Name becomes this page's tab title.
        var tab = new VBoxContainer { Name = name };
        tab.AddThemeConstantOverride("separation", 10);
        // Two columns make each Row call fill one line: the label on the left, the field on the
        // right.
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 16);
        tab.AddChild(grid);
        return (tab, grid);
    }

    /// <summary>The goal fields: a mode's menu, and the good and count that a race to make
    /// things asks for, shown only while that mode is picked.</summary>
    private static (OptionButton mode, OptionButton good, SpinBox count) WinFields(GridContainer grid)
    {
        var mode = Choice(grid, "To win", [.. LobbyChoices.Modes.Select(m => m.Label)], 0);
        var good = Choice(grid, "Race to make", [.. LobbyChoices.TargetGoods.Select(g => g.ToString())], 0);
        var count = Number(grid, "How many", 100, 1, MatchRules.MaxTarget);
        // Row always adds a label just before its field, so the label is found one index back and
        // is hidden or shown along with the field.
        void ShowGoalFields(long index)
        {
            var shown = LobbyChoices.Modes[(int)index].Mode == GameMode.Economy;
            foreach (Control f in new Control[] { good, count })
            {
                f.Visible = shown;
                grid.GetChild<Control>(f.GetIndex() - 1).Visible = shown;
            }
        }
        mode.ItemSelected += ShowGoalFields;
        // Running it once for the first mode means the good and count rows start hidden unless
        // that mode is Economy.
        ShowGoalFields(0);
        return (mode, good, count);
    }

    private static MatchRules Match(OptionButton mode, OptionButton good, SpinBox count)
    {
        // Modes other than Economy get a default good and a target of 0.
        var kind = LobbyChoices.Modes[mode.Selected].Mode;
        return kind == GameMode.Economy
            ? MatchRules.Economy(LobbyChoices.TargetGoods[good.Selected], (int)count.Value)
            : new MatchRules(kind, default, 0);
    }

    /// <summary>The people fixed for every AI opponent, or <c>null</c> to mix them.</summary>
    private static Faction? BotFaction(OptionButton field) =>
        field.Selected == 0 ? null : LobbyChoices.Factions[field.Selected - 1].Faction;

    private static OptionButton Choice(GridContainer grid, string label, string[] items, int selected)
    {
        var option = new OptionButton();
        foreach (var entry in items) option.AddItem(entry);
        // The selection is set after the items exist, so the index refers to a real entry.
        option.Selected = selected;
        Row(grid, label, option);
        return option;
    }

    private static OptionButton MapSizeField(GridContainer grid)
    {
        var option = new OptionButton();
        // The discarded fourth tuple element is not used here; each entry shows its label and
        // dimensions.
        foreach (var (label, width, height, _) in LobbyChoices.MapSizes)
            option.AddItem($"{label} ({width} × {height})");
        Row(grid, "Map size", option);
        return option;
    }

    private static OptionButton MapKindField(GridContainer grid) =>
        Choice(grid, "Map type", [.. LobbyChoices.MapKinds.Select(m => m.Label)], 0);

    private static SpinBox Number(GridContainer grid, string label, double value, double min, double max)
    {
        // Rounded keeps the value whole, so the later int and ulong casts drop no fraction, and
        // the spin box holds the value between min and max.
        var spin = new SpinBox { MinValue = min, MaxValue = max, Value = value, Rounded = true };
        Row(grid, label, spin);
        return spin;
    }

    private static CheckButton Check(GridContainer grid, string label)
    {
        var check = new CheckButton { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        Row(grid, label, check);
        return check;
    }

    private static LineEdit Text(GridContainer grid, string label, string value, string placeholder = "")
    {
        var edit = new LineEdit { Text = value, PlaceholderText = placeholder };
        Row(grid, label, edit);
        return edit;
    }

    private static void Row(GridContainer grid, string label, Control field)
    {
        // The label goes in first and the field second, the order that ShowGoalFields depends on.
        grid.AddChild(new Label { Text = label });
        // A check button keeps its size rather than stretching across the gap.
        if (field is not CheckButton) field.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        grid.AddChild(field);
    }
}
