/*
 * Draws the lobby held by the game client and turns edits into requests back to that client. Each
 * frame, _Process compares the client's current lobby object and the host info text with what was
 * last drawn, and rebuilds everything when either differs. Rebuild frees the old controls, then
 * creates the settings grid, a map preview, one row per seat and the action buttons. Most edits go
 * through Change, which forwards a new settings record only when it is valid and differs from the
 * one on screen. Most controls are editable only when the client is the host, and _building mutes
 * handlers while a rebuild runs.
 */
using System;
using Godot;
using System.Collections.Generic;
using System.Linq;
using Settlings.Client.Core;
using Settlings.Protocol;
using Settlings.Shared;
using Settlings.Shared.Game;
using Settlings.Transport;

namespace Settlings.Client;

/// <summary>
/// Multiplayer lobby: the match being set up, the players in it, and the way it starts.
/// </summary>
public partial class LobbyPanel : CanvasLayer
{
    /// <summary>
    /// Supplies the lobby and host flag, and receives every request the panel makes: settings
    /// changes, faction, ready and start.
    /// </summary>
    private readonly GameClient _client;
    /// <summary>
    /// Called every frame; a change in its text alone is enough to force a rebuild, and empty text
    /// hides the info label.
    /// </summary>
    private readonly Func<string> _hostInfo;

    /// <summary>
    /// Last lobby object drawn, compared by reference, so only a replaced lobby object triggers a
    /// rebuild; Change also diffs against its settings.
    /// </summary>
    private LobbyStateMessage _shown;
    private VBoxContainer _body;
    /// <summary>
    /// True from the start to the end of Rebuild, so that Change and the faction and team handlers
    /// ignore events raised while controls are being filled in.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Starts empty, so an empty host info text never causes a rebuild by itself.
    /// </summary>
    private string _shownInfo = "";

    public LobbyPanel(GameClient client, Func<string> hostInfo)
    {
        _client = client;
        _hostInfo = hostInfo;
    }

    private LobbyPanel()
        : this(null, () => "")
    {
    }

    /// <summary>
    /// Raised by the Leave button; the panel itself does nothing else to leave.
    /// </summary>
    public event Action? LeaveRequested;

    /// <summary>
    /// Builds only the fixed frame: a centred panel at least 900 wide with an 18-pixel margin on
    /// each side. Rebuild fills _body later, so this must run first.
    /// </summary>
    public override void _Ready()
    {
        var anchor = new CenterContainer();
        anchor.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(anchor);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(900, 0) };
        anchor.AddChild(panel);
        var margin = new MarginContainer();
        foreach (string side in new[] { "left", "right", "top", "bottom" })
        {
            margin.AddThemeConstantOverride($"margin_{side}", 18);
        }

        panel.AddChild(margin);
        _body = new VBoxContainer();
        _body.AddThemeConstantOverride("separation", 10);
        margin.AddChild(_body);
    }

    public override void _Process(double delta)
    {
        // With no lobby yet nothing is drawn.
        if (_client.Lobby is { } lobby && (!ReferenceEquals(lobby, _shown) || _hostInfo() != _shownInfo))
        {
            Rebuild(lobby);
        }
    }

    private void Rebuild(LobbyStateMessage lobby)
    {
        _shown = lobby;
        _shownInfo = _hostInfo();
        _building = true;
        // QueueFree removes the old controls at the end of the frame rather than at once.
        foreach (Node child in _body.GetChildren())
        {
            child.QueueFree();
        }

        bool edit = _client.IsHost;
        var settings = lobby.Settings;
        var title = new Label { Text = "Lobby", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 32);
        _body.AddChild(title);
        if (_shownInfo.Length > 0)
        {
            _body.AddChild(new Label
            {
                Text = _shownInfo,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                Modulate = new Color(1, 1, 1, 0.75f),
            });
        }

        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 16);
        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 24);
        _body.AddChild(columns);
        columns.AddChild(grid);
        var preview = new MapPreview { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        columns.AddChild(preview);
        preview.Show(settings.Width, settings.Height, settings.Players, settings.Seed, settings.Map);

        var mapPicker = new OptionButton { Disabled = !edit };
        // Kept parallel to the picker items: item k is choices[k], filled size-major, so with 3
        // shapes item 4 is size 1, shape 1.
        var choices = new List<(int, int)>();
        for (int size = 0; size < LobbyChoices.MapSizes.Count; size++)
        {
            for (int shape = 0; shape < LobbyChoices.MapShapes.Count; shape++)
            {
                choices.Add((size, shape));
                mapPicker.AddItem(LobbyChoices.MapLabel(size, shape));
            }
        }

        // When the current dimensions match no listed size and shape, an extra item showing the
        // raw dimensions is appended at index choices.Count and selected.
        int selected = LobbyChoices.MapChoice(settings.Width, settings.Height) is { } match ? choices.IndexOf(match) : -1;
        if (selected < 0)
        {
            mapPicker.AddItem($"{settings.Width} × {settings.Height}");
            selected = choices.Count;
        }

        mapPicker.Selected = selected;
        mapPicker.ItemSelected += index =>
        {
            // Picking that extra item is ignored, since it maps to no size and shape.
            if (index < choices.Count)
            {
                var (width, height) = LobbyChoices.MapDimensions(choices[(int)index].Item1, choices[(int)index].Item2);
                Change(settings with { Width = width, Height = height });
            }
        };
        Row(grid, "Map", mapPicker);

        var mapKind = new OptionButton { Disabled = !edit };
        foreach ((string kind, _) in LobbyChoices.MapKinds)
        {
            mapKind.AddItem(kind);
        }

        // Same fallback as the map picker: an unlisted map kind gets an extra item past the end of
        // the list, which sends nothing when picked.
        int kindSelected = LobbyChoices.MapKinds.ToList().FindIndex(m => m.Item2 == settings.Map);
        if (kindSelected < 0)
        {
            mapKind.AddItem(settings.Map == MapKind.Open ? "Open land" : settings.Map.ToString());
            kindSelected = LobbyChoices.MapKinds.Count;
        }

        mapKind.Selected = kindSelected;
        mapKind.ItemSelected += index =>
        {
            if (index < LobbyChoices.MapKinds.Count)
            {
                Change(settings with { Map = LobbyChoices.MapKinds[(int)index].Kind });
            }
        };
        Row(grid, "Map type", mapKind);

        // Seeds are limited to 1 through 999999 and sent as an unsigned whole number.
        var seed = new SpinBox { MinValue = 1, MaxValue = 999999, Value = settings.Seed, Rounded = true, Editable = edit };
        seed.ValueChanged += v => Change(settings with { Seed = (ulong)v });
        Row(grid, "Map seed", seed);

        var mode = new OptionButton { Disabled = !edit };
        foreach ((string name, _) in LobbyChoices.Modes)
        {
            mode.AddItem(name);
        }

        mode.Selected = LobbyChoices.Modes.ToList().FindIndex(m => m.Mode == settings.Match.Mode);
        mode.ItemSelected += index => Change(LobbyChoices.WithMode(settings, LobbyChoices.Modes[(int)index].Mode));
        Row(grid, "To win", mode);

        // The target rows exist only in Economy mode; switching modes yields a new lobby, and the
        // rebuild adds or drops them.
        if (settings.Match.Mode == GameMode.Economy)
        {
            var goodPicker = new OptionButton { Disabled = !edit };
            foreach (Good good in LobbyChoices.TargetGoods)
            {
                goodPicker.AddItem(good.ToString());
            }

            // An unlisted target good gives IndexOf -1, which is clamped to 0 so the first good
            // shows without sending a change.
            goodPicker.Selected = Math.Max(0, LobbyChoices.TargetGoods.ToList().IndexOf(settings.Match.TargetGood));
            goodPicker.ItemSelected += index => Change(settings with
            {
                Match = settings.Match with { TargetGood = LobbyChoices.TargetGoods[(int)index] },
            });
            Row(grid, "Race to make", goodPicker);
            var amount = new SpinBox { MinValue = 1, MaxValue = MatchRules.MaxTarget, Value = settings.Match.TargetCount, Rounded = true, Editable = edit };
            amount.ValueChanged += v => Change(settings with { Match = settings.Match with { TargetCount = (int)v } });
            Row(grid, "How many", amount);
        }

        _body.AddChild(new Label { Text = "Players" });
        for (int i = 0; i < settings.Slots.Length; i++)
        {
            var row = new HBoxContainer();
            row.AddChild(new Label { Text = LobbyChoices.Describe(lobby, i), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
            // For a viewer without a seat, YourSlot is below zero and never equals a seat index.
            bool own = i == lobby.YourSlot;
            // Closed seats never get a faction picker; otherwise the viewer's own seat does, and
            // the host also gets one for any seat CanChange allows.
            if (settings.Slots[i].Kind != SlotKind.Closed && (own || edit && LobbyChoices.CanChange(lobby, i)))
            {
                // Copied per iteration so each handler acts on its own seat rather than on the
                // loop counter's final value.
                int index = i;
                var faction = new OptionButton();
                foreach ((string name, _) in LobbyChoices.Factions)
                {
                    faction.AddItem(name);
                }

                // The faction's numeric value is used directly as the item index.
                faction.Selected = (byte)settings.Slots[i].Faction;
                faction.ItemSelected += choice =>
                {
                    if (_building)
                    {
                        return;
                    }

                    var picked = LobbyChoices.Factions[(int)choice].Faction;
                    // The viewer's own seat goes through ChooseFaction; other seats change through
                    // the host's settings update.
                    if (own)
                    {
                        _client.ChooseFaction(picked);
                    }
                    else
                    {
                        Change(LobbyChoices.WithSlot(settings, index, settings.Slots[index] with { Faction = picked }));
                    }
                };
                row.AddChild(faction);
            }

            if (edit && LobbyChoices.CanChange(lobby, i))
            {
                int index = i;
                var kind = new OptionButton();
                foreach ((string name, _) in LobbyChoices.Slots)
                {
                    kind.AddItem(name);
                }

                kind.Selected = LobbyChoices.IndexOf(settings.Slots[i]);
                // Changing the seat kind keeps that seat's faction and team.
                kind.ItemSelected += choice => Change(LobbyChoices.WithSlot(
                    settings,
                    index,
                    LobbyChoices.Slots[(int)choice].Slot with
                    {
                        Faction = settings.Slots[index].Faction,
                        Team = settings.Slots[index].Team,
                    }));
                row.AddChild(kind);
            }

            if (edit)
            {
                // Team pickers appear only for the host and only on seats that are not closed.
                if (settings.Slots[i].Kind != SlotKind.Closed)
                {
                    int index = i;
                    var team = new OptionButton();
                    foreach ((string name, _) in LobbyChoices.Teams)
                    {
                        team.AddItem(name);
                    }

                    team.Selected = settings.Slots[i].Team;
                    team.ItemSelected += choice =>
                    {
                        if (!_building)
                        {
                            Change(LobbyChoices.WithSlot(
                                settings,
                                index,
                                settings.Slots[index] with { Team = LobbyChoices.Teams[(int)choice].Team }));
                        }
                    };
                    row.AddChild(team);
                }
            }

            _body.AddChild(row);
        }

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        _body.AddChild(actions);
        if (edit)
        {
            // Adding a seat is disabled once the count reaches GameSettings.MaxSlots.
            var addSlot = new Button { Text = "+ Seat", Disabled = settings.Slots.Length >= GameSettings.MaxSlots };
            addSlot.Pressed += () => Change(LobbyChoices.WithSlotAdded(settings));
            var removeSlot = new Button { Text = "− Seat" };
            removeSlot.Pressed += () => Change(LobbyChoices.WithLastSlotRemoved(settings, lobby));
            // Start stays disabled until CanStart accepts the lobby.
            var start = new Button { Text = "Start", Disabled = !LobbyChoices.CanStart(lobby), CustomMinimumSize = new Vector2(120, 0) };
            start.Pressed += _client.StartGame;
            actions.AddChild(addSlot);
            actions.AddChild(removeSlot);
            actions.AddChild(start);
        }
        else if (lobby.YourSlot >= 0)
        {
            // The toggle is set from this seat's entry in Seats before its handler is attached.
            var ready = new CheckButton { Text = "Ready", ButtonPressed = lobby.Seats[lobby.YourSlot].Ready };
            ready.Toggled += on => _client.SetReady(on);
            actions.AddChild(ready);
        }
        else
        {
            actions.AddChild(new Label { Text = "Watching: the game starts when the host is ready." });
        }

        var leave = new Button { Text = "Leave" };
        leave.Pressed += () => LeaveRequested?.Invoke();
        actions.AddChild(leave);
        // From here on, user edits are forwarded again.
        _building = false;
    }

    private void Change(GameSettings settings)
    {
        // Sends only outside a rebuild, only valid settings, only once a lobby has been shown, and
        // only when the settings differ from the ones drawn.
        if (!_building && settings.IsValid && _shown is { } shown && settings != shown.Settings)
        {
            _client.ChangeSettings(settings);
        }
    }

    /// <summary>
    /// Adds a label, then its field set to stretch; the two-column grid pairs each label with its
    /// field on one row.
    /// </summary>
    private static void Row(GridContainer grid, string label, Control field)
    {
        grid.AddChild(new Label { Text = label });
        field.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        grid.AddChild(field);
    }
}
