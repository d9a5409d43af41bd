/*
 * Builds a Godot editor for one building type's hex footprint, door, sprite stages, occupant posts
 * and workshop work point, and writes them into that type's JSON data file. _Ready builds the HUD
 * once and ends with Load, which replaces the FootprintEditor, ArtEditor and WorkPointEditor for
 * the chosen building and people. Each later change goes through one of those editors and then
 * Refresh, which rewrites the status line and queues a redraw. _UnhandledInput routes mouse and
 * key events by the current Mode, and _Draw paints the ground, sprite, tiles, posts, worker and
 * any outline in progress. Sprite, post and work positions are kept relative to the door tile's
 * centre.
 */
using Godot;
using Settlings.Client.Core;
using Settlings.Client.Core.Editor;
using Settlings.Shared.Grid;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// <summary>The building editor: the tiles a building stands on, its door, its pictures and where its
/// people stand, saved back into the building's data.</summary>
public partial class BuildingEditor : Node2D
{
    /// <summary>
    /// Only tiles within this hex distance of the origin are painted, so footprint tiles further
    /// out still count but do not show.
    /// </summary>
    private const int Patch = 9; // the radius of the ground drawn round the building

    /// <summary>
    /// The camera starts at 3x; the mouse wheel later keeps its zoom between 0.5 and 12.
    /// </summary>
    private readonly Camera2D _camera = new() { Zoom = new Vector2(3f, 3f) };
    private FootprintEditor _editor = null!;
    private ArtEditor _art = null!;
    private WorkPointEditor _work = null!;
    private OptionButton _stage = null!;
    private LineEdit _path = null!;
    /// <summary>
    /// The last pointer position of a sprite drag, in world coordinates, or null while the left
    /// button is up; each motion moves the sprite by the difference and then moves this point on.
    /// </summary>
    private Vector2? _dragFrom;
    private Mode _mode;
    private OptionButton _building = null!;
    private OptionButton _people = null!;
    private CheckBox _ownShape = null!;
    private Label _status = null!;
    /// <summary>
    /// True while the right button is held for panning; mouse motion then moves the camera.
    /// </summary>
    private bool _panning;

    public event Action? ExitRequested;

    private static readonly Color Ground = new(0.30f, 0.45f, 0.24f);
    private static readonly Color Edge = new(0f, 0f, 0f, 0.25f);
    private static readonly Color Foot = new(0.85f, 0.70f, 0.40f, 0.85f);
    private static readonly Color Solid = new(0.60f, 0.45f, 0.25f, 0.95f);
    private static readonly Color DoorColor = new(0.85f, 0.20f, 0.15f, 1f);
    private static readonly Color OutlineColor = new(1f, 1f, 1f, 0.9f);
    private static readonly Color WorkColor = new(0.2f, 0.35f, 0.85f, 1f);

    /// <summary>
    /// World-space corners clicked in Outline mode. Changing mode, Load, Escape and a finished fill
    /// all clear it, and at least 3 corners are needed to close it.
    /// </summary>
    private readonly List<Vector2> _outline = new();

    /// <summary>
    /// The buttons are built in this declaration order, and _mode starts as Tiles, the value zero.
    /// </summary>
    private enum Mode
    {
        Tiles,
        Outline,
        Door,
        Sprite,
        Work,
        Posts,
    }

    public override void _Ready()
    {
        AddChild(_camera);

        var ui = new CanvasLayer();
        AddChild(ui);

        var theme = HudTheme.Create();
        var panel = new PanelContainer { Theme = theme };
        panel.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        panel.Position = new Vector2(8, 8);
        var row = new VBoxContainer();
        panel.AddChild(row);
        ui.AddChild(panel);

        row.AddChild(new Label { Text = "Building editor" });

        _building = new OptionButton();
        foreach (BuildingType type in Enum.GetValues<BuildingType>())
            _building.AddItem(type.ToString());
        // The item index doubles as the enum value, here and in Type, which holds while
        // BuildingType's values run 0, 1, 2… in order.
        _building.Selected = (int)BuildingType.Forester;
        _building.ItemSelected += _ => Load();
        row.AddChild(_building);

        // Whose shape this is: most are shared; a people's own, when it builds differently.
        _people = new OptionButton();
        foreach (Faction faction in Enum.GetValues<Faction>())
            _people.AddItem(FactionRules.Name(faction));
        _people.ItemSelected += _ => Load();
        row.AddChild(_people);

        _ownShape = new CheckBox { Text = "For this people only",
            TooltipText = "Save as this people's own shape, rather than the one every people shares." };
        row.AddChild(_ownShape);

        var modes = new HBoxContainer();
        foreach (Mode mode in Enum.GetValues<Mode>())
        {
            Mode chosen = mode;
            var button = new Button { Text = mode.ToString(), ToggleMode = true, ButtonPressed = mode == _mode,
                FocusMode = Control.FocusModeEnum.None };
            // A press switches mode, drops any unfinished outline and presses only this button,
            // setting the others without firing their signals.
            button.Pressed += () =>
            {
                _mode = chosen;
                _outline.Clear();
                foreach (Button other in modes.GetChildren().OfType<Button>())
                    other.SetPressedNoSignal(other == button);
                Refresh();
            };
            modes.AddChild(button);
        }
        row.AddChild(modes);

        // The sprite: which stage and which image.
        var art = new HBoxContainer();
        _stage = new OptionButton();
        foreach (string name in BuildingArt.StageNames)
            _stage.AddItem(name);
        // The editor opens on the finished stage's entry.
        _stage.Selected = Array.IndexOf(BuildingArt.StageNames, BuildingArt.Finished);
        _stage.ItemSelected += _ => ShowStage();
        _path = new LineEdit { PlaceholderText = "buildings/Sawmill/finished.png",
            CustomMinimumSize = new Vector2(220, 0), TooltipText = "The image, inside the client's art folder (client/art)." };
        var use = new Button { Text = "Use", FocusMode = Control.FocusModeEnum.None };
        use.Pressed += () =>
        {
            // The path goes into the art editor for the stage chosen in the drop-down; nothing is
            // written to disk until Save.
            _art.SetStage(Stage, _path.Text);
            ArtTextures.Forget(_path.Text.Trim());
            Refresh();
        };
        art.AddChild(_stage);
        art.AddChild(_path);
        art.AddChild(use);
        row.AddChild(art);

        // The image it shows with occupants in it, from that many occupants on. An empty path takes it out.
        var occupied = new HBoxContainer();
        occupied.AddChild(new Label { Text = "From" });
        // The threshold is read as a whole number from 1 to 20 and passed to SetOccupied with the
        // image path.
        var from = new SpinBox { MinValue = 1, MaxValue = 20, Value = 1, TooltipText = "This many occupants or more" };
        var image = new LineEdit { PlaceholderText = "buildings/LargeTower/manned.png",
            CustomMinimumSize = new Vector2(200, 0) };
        var setOccupied = new Button { Text = "Set", FocusMode = Control.FocusModeEnum.None,
            TooltipText = "An empty path takes it out." };
        setOccupied.Pressed += () =>
        {
            _art.SetOccupied((int)from.Value, image.Text);
            Refresh();
        };
        occupied.AddChild(from);
        occupied.AddChild(image);
        occupied.AddChild(setOccupied);
        row.AddChild(occupied);

        var saves = new HBoxContainer();
        var save = new Button { Text = "Save", FocusMode = Control.FocusModeEnum.None };
        save.Pressed += Save;
        var revert = new Button { Text = "Revert", FocusMode = Control.FocusModeEnum.None };
        // Revert is just Load: the editors are rebuilt for the current building and people, which
        // drops every unsaved change.
        revert.Pressed += Load;
        var back = new Button { Text = "Back to menu", FocusMode = Control.FocusModeEnum.None };
        back.Pressed += () => ExitRequested?.Invoke();
        saves.AddChild(save);
        saves.AddChild(revert);
        saves.AddChild(back);
        row.AddChild(saves);

        _status = new Label { CustomMinimumSize = new Vector2(360, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        row.AddChild(_status);

        // Load runs last because ShowStage and Refresh read controls created above.
        Load();
    }

    /// <summary>The building's data file, in 007_SettlingsShared/Data in the repository.</summary>
    private static string DataFile(BuildingType type)
    {
        string repo = Path.GetFullPath(Path.Combine(
            ProjectSettings.GlobalizePath("res://"), "..", "007_SettlingsShared", "Data", "buildings"));
        return Path.Combine(repo, $"{type}.json");
    }

    private BuildingType Type => (BuildingType)_building.Selected;
    /// <summary>
    /// The stage drop-down lists StageNames in order, so its index maps straight back to a name.
    /// </summary>
    private string Stage => BuildingArt.StageNames[_stage.Selected];
    private void ShowStage()
    {
        // An empty field means this stage has no image yet.
        _path.Text = _art.Stages.GetValueOrDefault(Stage, "");
        QueueRedraw();
    }
    private Faction People => (Faction)_people.Selected;

    private void Load()
    {
        // Fresh editors for the chosen building and people; nothing from the previous building
        // carries over.
        _editor = new FootprintEditor(Type, People);
        _art = new ArtEditor(Type, People);
        _work = new WorkPointEditor(Type, People);
        ShowStage();
        _outline.Clear();
        // Centre the camera on the footprint.
        _camera.Position = _editor.Tiles.Aggregate(Vector2.Zero, (sum, t) => sum + Centre(t)) / Math.Max(1, _editor.Tiles.Count);
        Refresh();
    }

    private void Save()
    {
        // With no door set, the origin tile stands in as the door, as in DoorAt.
        HexCoord door = _editor.Door ?? default;
        string? problem = _editor.Problem()
            ?? _work.Problem(_editor.Tiles.Select(t => t - door).ToList());
        if (problem is not null) { _status.Text = "Not saved: " + problem; return; }

        string file = DataFile(Type);
        try
        {
            // Each WriteInto returns new text from the old, and the file is written once at the
            // end, after every part has been added. The check box chooses between this people's
            // own shape and the shared one.
            string json = _editor.WriteInto(File.ReadAllText(file), _ownShape.ButtonPressed);
            if (_art.Stages.Count > 0)
                json = _art.WriteInto(json, _ownShape.ButtonPressed);
            // Where the worker stands, when this is a workshop. Offsets from the door, like the patch.
            if (_work.Applies && _work.At is not null)
                json = _work.WriteInto(json, _ownShape.ButtonPressed);
            File.WriteAllText(file, json);
            _status.Text = $"Saved {Type} ({(_ownShape.ButtonPressed ? "the " + FactionRules.Name(People) + "' own" : "shared")}) to {file}. The game uses it from its next build.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _status.Text = "Not saved: " + error.Message;
        }
        QueueRedraw();
    }

    private void Refresh()
    {
        // Builds the second status line for the current mode; Sprite falls to the last arm. In
        // Work mode a null problem adds nothing to the text.
        string tool = _mode switch
        {
            Mode.Tiles => "Click tiles to add or take them out.",
            Mode.Outline => "Click round the building, then Enter or a right click to fill (Shift: take out); Esc drops it.",
            Mode.Door => "Click the tile its door is on.",
            Mode.Posts => $"Click where occupants stand (in the order they fill); a right click takes one out; K: who it's for, F: turn the last round. {_art.Posts.Count} posts{(_art.Occupied.Count > 0 ? "; images from " + string.Join(", ", _art.Occupied.Keys) + " occupants" : "")}.",
            Mode.Work => !_work.Applies ? $"A {Type} has no work point (only workshops do)."
                : "Click where its worker works; F turns it round. " + _work.Problem(_editor.Tiles.Select(t => t - (_editor.Door ?? default)).ToList()),
            _ => $"Drag the image into place; Ctrl+wheel scales it, the arrow keys nudge it (Shift: finer). Scale {_art.Scale:0.###}."
        };
        // The first line gives the tile count, the footprint's problem or "Fine.", and whether
        // there are unsaved edits.
        _status.Text = $"{Type}: {_editor.Tiles.Count} tiles. {_editor.Problem() ?? "Fine."}{(_editor.Dirty ? " (unsaved)" : "")}\n{tool}";
        QueueRedraw();
    }

    /// <summary>
    /// Checks run in order and each one that matches returns, so Ctrl+wheel in Sprite mode is
    /// caught before plain zoom, and in Sprite mode no input reaches the post, Enter, Escape or
    /// click handling further down.
    /// </summary>
    public override void _UnhandledInput(InputEvent input)
    {
        // Ctrl+wheel scales the sprite; the wheel zooms.
        if (input is InputEventMouseButton wheel && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown && wheel.Pressed && wheel.CtrlPressed && _mode == Mode.Sprite)
        {
            // The pointer is taken relative to the door, the frame the sprite's anchor uses; one
            // notch scales by 1.05, so two notches up give about 1.1025.
            Vector2 at = GetGlobalMousePosition() - DoorAt;
            _art.ScaleAbout(wheel.ButtonIndex == MouseButton.WheelUp ? 1.05f : 1 / 1.05f, at.X, at.Y);
            Refresh();
            return;
        }
        if (input is InputEventMouseButton wheel2 && wheel2.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown && wheel2.Pressed)
        {
            // One notch multiplies the zoom by 1.15: from 3 it goes to 3.45, and it never leaves
            // 0.5 to 12.
            _camera.Zoom = (_camera.Zoom * (wheel2.ButtonIndex == MouseButton.WheelUp ? 1.15f : 1 / 1.15f))
                .Clamp(new Vector2(0.5f, 0.5f), new Vector2(12f, 12f));
            return;
        }
        // A right click closes an outline, or in posts mode is left to take a post out below;
        // otherwise dragging with the right button pans.
        if (input is InputEventMouseButton rc && rc.ButtonIndex == MouseButton.Right && !(_mode == Mode.Posts && rc.Pressed))
        {
            // Shift while closing takes tiles out. Any other right press or release starts or
            // stops panning; in Posts mode only the press skips this branch, so a release still
            // stops panning.
            if (rc.Pressed && _mode == Mode.Outline && _outline.Count >= 3)
                CloseOutline(Input.IsKeyPressed(Key.Shift));
            else
                _panning = rc.Pressed;
            return;
        }
        if (input is InputEventMouseMotion drag && _panning)
        {
            // Dividing by the zoom keeps the world under the pointer: at zoom 3, a 30-pixel drag
            // moves the camera 10 units.
            _camera.Position -= drag.Relative / _camera.Zoom;
            return;
        }
        // The sprite's own mode: the left button drags it, the arrow keys tap it.
        if (_mode == Mode.Sprite)
        {
            // A left press starts the drag at the pointer, and a release ends it.
            if (input is InputEventMouseButton left && left.ButtonIndex == MouseButton.Left)
                _dragFrom = left.Pressed ? GetGlobalMousePosition() : null;
            else if (input is InputEventMouseMotion && _dragFrom is { } from)
            {
                Vector2 to = GetGlobalMousePosition();
                _art.Move(to.X - from.X, to.Y - from.Y);
                _dragFrom = to;
                Refresh();
            }
            else if (input is InputEventKey arrow && arrow.Pressed && arrow.Keycode is Key.Left or Key.Right or Key.Up or Key.Down)
            {
                // Each tap moves 1 unit, or 0.1 with Shift; Up is negative because Godot's y axis
                // points down.
                float step = arrow.ShiftPressed ? 0.1f : 1f;
                _art.Move(arrow.Keycode == Key.Left ? -step : arrow.Keycode == Key.Right ? step : 0,
                    arrow.Keycode == Key.Up ? -step : arrow.Keycode == Key.Down ? step : 0);
                Refresh();
            }
            return;
        }

        // K: who the last post is for. F: turning it round.
        if (_mode == Mode.Posts && input is InputEventKey postKey && postKey.Pressed && postKey.Keycode is Key.F or Key.K)
        {
            if (postKey.Keycode == Key.K) _art.CycleLastPostKind();
            else _art.FlipLastPost();
            Refresh();
            return;
        }
        // A right click takes an occupant's post out (the nearest one, within 6 px).
        if (_mode == Mode.Posts && input is InputEventMouseButton postUp && postUp.ButtonIndex == MouseButton.Right && postUp.Pressed)
        {
            // Like the sprite, posts are stored relative to the door, so the pointer is converted
            // before the nearest post is sought.
            Vector2 at = GetGlobalMousePosition() - DoorAt;
            _art.RemovePostNear(at.X, at.Y, 6f);
            Refresh();
            return;
        }
        // F while the worker is shown: turn him round.
        if (input is InputEventKey workKey && workKey.Pressed && workKey.Keycode == Key.F && _mode == Mode.Work && _work.At is not null)
        { _work.ToggleFacing(); Refresh(); return; }
        // Every other key press stops here: Enter closes an outline of 3 or more corners, Escape
        // drops the outline in any mode but Sprite, and other keys are ignored.
        if (input is InputEventKey key && key.Pressed)
        {
            if (key.Keycode is Key.Enter or Key.KpEnter && _mode == Mode.Outline && _outline.Count >= 3)
                CloseOutline(key.ShiftPressed);
            if (key.Keycode == Key.Escape) { _outline.Clear(); QueueRedraw(); }
            return;
        }
        // Past this point only left-button presses remain.
        if (input is not InputEventMouseButton button || button.ButtonIndex != MouseButton.Left || !button.Pressed)
            return;
        Vector2 world = GetGlobalMousePosition();
        switch (_mode)
        {
            // Toggle adds the tile under the pointer or takes it out, as the status line
            // describes.
            case Mode.Tiles: _editor.Toggle(TileAt(world)); break;
            case Mode.Outline: _outline.Add(world); break;
            case Mode.Door: _editor.SetDoor(TileAt(world)); break;
            case Mode.Posts:
                // Relative to the door, like the sprite's own offset.
                Vector2 foot = world - DoorAt;
                // The footprint's mean centre, found as in Load, taken relative to the door; only
                // its X goes to AddPost.
                Vector2 from = _editor.Tiles.Aggregate(Vector2.Zero, (sum, t) => sum + Centre(t))
                    / Math.Max(1, _editor.Tiles.Count) - DoorAt;
                _art.AddPost(foot.X, foot.Y, from.X);
                break;
            // The tile the worker works on, relative to the door.
            case Mode.Work: if (_work.Applies) _work.Set(TileAt(world) - (_editor.Door ?? default)); break;
        }
        // Every left click refreshes, so the counts and the problem text follow each edit.
        Refresh();
    }

    /// <summary>Filling the outline finishes it.</summary>
    private void CloseOutline(bool remove)
    {
        // The corners go in as plain coordinate pairs, and Fill returns how many tiles it changed.
        int taken = _editor.Fill(_outline.Select(p => (p.X, p.Y)).ToList(), remove);
        _outline.Clear();
        Refresh();
        // Refresh runs first, because it rewrites the status; the count is then put in front of
        // its text.
        _status.Text = $"{taken} tiles {(remove ? "taken out" : "added")}. " + _status.Text;
    }

    // A rough guess from the row and column spacing, then the nearest of that tile and its
    // neighbours, so a click still counts on the edge between two tiles.
    private static HexCoord TileAt(Vector2 point)
    {
        // The row comes from the height, and the column from the width with a half-tile shift per
        // row: at y = 1.4 rows, r = 1, and q = round(x / TileWidth + 0.5).
        int r = Mathf.RoundToInt(point.Y / HexLayout.RowHeight);
        int q = Mathf.RoundToInt(point.X / HexLayout.TileWidth + r / 2f);
        HexCoord guess = new(q, r);
        static IEnumerable<HexCoord> Around(HexCoord t) => HexDirections.All.ToArray().Select(t.Neighbor).Append(t);
        // The guess and its neighbours are compared by squared distance, which orders them like
        // true distance without a square root.
        return Around(guess).MinBy(t => (Centre(t) - point).LengthSquared());
    }

    private static Vector2 Centre(HexCoord tile)
    {
        (float x, float y) = HexLayout.Center(tile);
        return new Vector2(x, y);
    }

    /// <summary>
    /// Corners run from the top clockwise. With rows 1.5 corner-radii apart, as for pointy-top
    /// hexagons, RowHeight × 2/3 is the centre-to-top distance. The shrink pulls every side in, so
    /// filled tiles leave a gap.
    /// </summary>
    private static Vector2[] Hexagon(HexCoord tile, float shrink = 0f)
    {
        Vector2 c = Centre(tile);
        float across = HexLayout.TileWidth / 2f - shrink;
        float down = HexLayout.RowHeight * 2f / 3f - shrink;
        return new[]
        {
            c + new Vector2(0, -down), c + new Vector2(across, -down / 2), c + new Vector2(across, down / 2),
            c + new Vector2(0, down), c + new Vector2(-across, down / 2), c + new Vector2(-across, -down / 2),
        };
    }

    /// <summary>
    /// The door tile's centre, or the origin tile's centre when no door is set; sprite, posts and
    /// remove-near checks all measure from here.
    /// </summary>
    private Vector2 DoorAt => Centre((_editor.Door ?? default));

    public override void _Draw()
    {
        // In Sprite and Posts modes the tiles are drawn at 0.35 opacity so the image shows through
        // them.
        bool sprite = _mode is Mode.Sprite or Mode.Posts;
        // The ground is drawn first, then the sprite and then the tiles, so tiles lie over the
        // image and the image over the ground.
        for (int r = -Patch; r <= Patch; r++)
            for (int q = -Patch; q <= Patch; q++)
            {
                if (HexCoord.Distance(default, new HexCoord(q, r)) <= Patch)
                    DrawColoredPolygon(Hexagon(new HexCoord(q, r)), Ground);
            }

        // The picture the building draws (by design overhanging its tiles), in its own colours.
        if (_art.Stages.GetValueOrDefault(Stage) is { } path && ArtTextures.Get(path) is { } art)
            DrawTextureRect(art, new Rect2(DoorAt + new Vector2(_art.Anchor.Item1, _art.Anchor.Item2), art.GetSize() * _art.Scale), false);

        // A set makes each neighbour lookup in OnEdge cheap.
        var tiles = _editor.Tiles.ToHashSet();
        // A tile is on the edge when any of its neighbours is outside the footprint.
        bool OnEdge(HexCoord t) => HexDirections.All.ToArray().Select(t.Neighbor).Any(n => !tiles.Contains(n));

        for (int r = -Patch; r <= Patch; r++)
            for (int q = -Patch; q <= Patch; q++)
            {
                HexCoord t = new(q, r);
                if (HexCoord.Distance(default, t) > Patch)
                    continue;
                if (tiles.Contains(t))
                {
                    // The door colour overrides the others; edge tiles get Foot and inner tiles
                    // get Solid.
                    var fill = t == _editor.Door ? DoorColor : OnEdge(t) ? Foot : Solid;
                    fill.A = sprite ? 0.35f : 1f;
                    DrawColoredPolygon(Hexagon(t, shrink: 1.2f), fill);
                }
                Vector2[] edge = Hexagon(t);
                // Repeating the first corner closes the hexagon's outline.
                DrawPolyline(new[] { edge[0], edge[1], edge[2], edge[3], edge[4], edge[5], edge[0] }, Edge, 0.6f);
            }

        // Where its occupants stand: a small figure in its settler's colour, facing its way, numbered
        // in the order they fill.
        for (int i = 0; i < _art.Posts.Count; i++)
        {
            ArtPost post = _art.Posts[i];
            Vector2 at = DoorAt + new Vector2(post.At.Item1, post.At.Item2);
            // Carriers are green, swordsmen red, and every other kind light grey.
            Color colour = post.Kind == SettlerKind.Carrier ? new Color(0.25f, 0.55f, 0.25f)
                : post.Kind == SettlerKind.Swordsman ? new Color(0.70f, 0.25f, 0.20f) : new Color(0.85f, 0.85f, 0.85f);
            DrawRect(new Rect2(at + new Vector2(-2.5f, -9), new Vector2(5, 9)), colour);
            // The short line points the way the post faces.
            DrawLine(at + new Vector2(0, -6), at + new Vector2(post.FacesLeft ? -5 : 5, -6), colour, 1.2f);
            DrawString(ThemeDB.FallbackFont, at + new Vector2(3, -9), $"{i + 1}", fontSize: 6, modulate: Colors.White);
        }

        // Where the worker stands, the arrow pointing the way he faces.
        if (_work.At is { } worker)
        {
            // The work point is kept relative to the door, so it is added back to the door tile
            // before being drawn.
            Vector2 at = Centre((_editor.Door ?? default) + worker);
            float facing = _work.FacesLeft ? -1 : 1;
            // The facing sign mirrors the triangle, putting its tip 5 units to the right or to the
            // left.
            DrawColoredPolygon(new[] { at + new Vector2(-4 * facing, -4), at + new Vector2(5 * facing, 0), at + new Vector2(-4 * facing, 4) }, WorkColor);
        }

        // The outline being drawn in, from its corners to the pointer.
        if (_outline.Count > 0)
        {
            // The pointer is added as the last point, so the open side follows the mouse.
            var points = new List<Vector2>(_outline) { GetGlobalMousePosition() };
            DrawPolyline(points.ToArray(), OutlineColor, 1.2f);
            foreach (Vector2 corner in _outline)
                DrawCircle(corner, 1.8f, OutlineColor);
        }
    }

    public override void _Process(double delta)
    {
        // Moving the mouse alone triggers no redraw, so while an outline is being drawn one is
        // queued every frame to keep its last side on the pointer.
        if (_outline.Count > 0)
            QueueRedraw();
    }
}
