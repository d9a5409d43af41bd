/*
 * Reads "--name value" command-line arguments into a dictionary, then opens the building editor,
 * starts a game straight from those options, or shows the main menu. Each switch frees the node
 * being left and adds the next one as a child, and leaving the editor or a game rebuilds a fresh
 * menu. Each frame, the code can press a button by its label or save a screenshot and quit, which
 * lets runs be scripted. Listed error types thrown while building a session become a message on
 * the menu instead of an unhandled exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Settlings.Sim.Replays;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// Client entry point: the main menu, plus "--name value" overrides for scripted runs.
public partial class Main : Node2D
{
	private MainMenu? _menu;
	private GameScreen? _game;
	private BuildingEditor? _editor;
	/// <summary>
	/// Keys are option names without the leading dashes. A flag given without a value is stored as
	/// "true", and a repeated name keeps its last value.
	/// </summary>
	private readonly Dictionary<string, string> _options = new();
	private int _frames;
	private double _seconds;
	/// <summary>
	/// Guards the time-based screenshot so it fires once, since _seconds keeps growing past the
	/// threshold on every later frame.
	/// </summary>
	private bool _shot;
	private const string SettingsPath = "user://settings.cfg";
	/// <summary>
	/// If any of these names is present, and --menu is not, the menu is skipped and a game starts
	/// directly from the options.
	/// </summary>
	private static readonly string[] GameOptions =
	[
		"connect", "join", "host", "spectate", "size", "bots", "seed", "autobuild", "fast-forward",
		"record", "replay", "benchmark", "sandbox", "mode", "lobby",
		"ai-level", "faction", "ai-faction", "skirmish", "teams", "trade-demo",
		"pioneer-demo", "work-demo", "hunt-demo", "siege-demo", "tower-demo", "map", "boat-demo"
	];

	public override void _Ready()
	{
		ParseOptions(OS.GetCmdlineUserArgs());
		// Timing and GPU-throughput runs measure real frames, so vsync is off for them.
		if (_options.ContainsKey("benchmark") || _options.ContainsKey("no-vsync"))
			DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
		// --fullscreen always applies. Otherwise only builds with the "template" feature consult
		// the saved setting, and --windowed blocks that.
		if (_options.ContainsKey("fullscreen") || (!_options.ContainsKey("windowed") &&
													OS.HasFeature("template") && SavedFullscreen()))
			DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
		if (!_options.ContainsKey("no-sound"))
			AddChild(new Sounds(float.Parse(Option("volume", "0.8"), CultureInfo.InvariantCulture), _options.ContainsKey("sound-log")));
		if (_options.ContainsKey("editor"))
		{
			ShowEditor();
			return;
		}
		if (!_options.ContainsKey("menu") && GameOptions.Any(_options.ContainsKey))
		{
			StartGame(SessionFromOptions);
			return;
		}
		ShowMenu();
	}

	/// Release builds start fullscreen unless the saved settings turn it off; `--windowed` overrides.
	private static bool SavedFullscreen()
	{
		var cfg = new ConfigFile();
		// A failed load, such as on a first launch with no file, yields true. A missing key also
		// defaults to true, so fullscreen is the default.
		return cfg.Load(SettingsPath) != Error.Ok || cfg.GetValue("display", "fullscreen", true).AsBool();
	}

	public override void _UnhandledKeyInput(InputEvent @event)
	{
		// F11 or Alt+Enter toggles fullscreen and remembers the choice for the next launch.
		if (@event is not (InputEventKey { Pressed: true, Echo: false, Keycode: Key.F11 }
				or InputEventKey { Pressed: true, Echo: false, Keycode: Key.Enter or Key.KpEnter, AltPressed: true }))
			return;
		var mode = DisplayServer.WindowGetMode();
		// True when the window is currently fullscreen, so the toggle switches to windowed and
		// saves false.
		bool window = mode is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen;
		DisplayServer.WindowSetMode(window ? DisplayServer.WindowMode.Windowed
			: DisplayServer.WindowMode.Fullscreen);
		var cfg = new ConfigFile();
		// The load result is ignored. If the file is missing, the config stays empty and Save
		// creates it, and loading first preserves the other sections.
		cfg.Load(SettingsPath);
		cfg.SetValue("display", "fullscreen", !window);
		cfg.Save(SettingsPath);
		GetViewport().SetInputAsHandled();
	}

	public override void _Process(double delta)
	{
		_frames++;
		// With the default click-frame, the first button labelled as --click says is pressed on
		// frame 5, and only then, because _frames passes each value once.
		if (_options.TryGetValue("click", out var label) && _frames == int.Parse(Option("click-frame", "5")))
			Press(this, label);
		_seconds += delta;
		// Benchmark runs take their screenshot from BenchmarkFinished instead.
		if (_options.ContainsKey("benchmark") || !_options.TryGetValue("screenshot", out var path))
			return;
		// `--seconds` waits for elapsed time instead of a frame count.
		if ((_options.TryGetValue("seconds", out var when) ? !_shot
				&& _seconds >= double.Parse(when, CultureInfo.InvariantCulture)
				: _frames == int.Parse(Option("frames", "30"))))
			{ _shot = true; SaveScreenshotAndQuit(path); }
	}

	/// The main view: choose how you'll play; starting tears it down, and once the game ends
	/// the menu comes back for the next game.
	private void ShowMenu(string? error = null)
	{
		_menu = new MainMenu(UserPath);
		_menu.StartRequested += StartGame;
		_menu.EditorRequested += ShowEditor;
		AddChild(_menu);
		if (error is not null)
			_menu.ShowError(error);
	}

	/// The designer, opened from the menu or `--editor`; leaving it removes it and brings the
	/// main menu back.
	private void ShowEditor()
	{
		_menu?.QueueFree();
		_menu = null;
		_editor = new BuildingEditor();
		_editor.ExitRequested += () => { _editor?.QueueFree(); _editor = null; ShowMenu(); };
		AddChild(_editor);
	}

	/// <summary>
	/// The session factory is deferred so exceptions thrown while building the session land in the
	/// catch below.
	/// </summary>
	private void StartGame(System.Func<Session> create)
	{
		Session session;
		try
		{
			session = create(); // a bad file/server name or file-system trouble reads as a message, not a trace
		}
		catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
			or ReplayFormatException or FormatException or InvalidOperationException or ArgumentException)
		{
			GD.PrintErr("Can't start: " + ex.Message);
			// A game launched from the command line has no menu yet, so a new one is created to
			// show the error. Otherwise the current menu stays up with the message.
			if (_menu is null) ShowMenu("Can't start: " + ex.Message); else _menu.ShowError("Can't start: " + ex.Message);
			return;
		}
		// The menu is freed only after the session was created successfully.
		_menu?.QueueFree();
		_menu = null;
		if (_options.TryGetValue("speed", out var speed))
			session.Speed = double.Parse(speed, CultureInfo.InvariantCulture);
		_game = new GameScreen(session, _options);
		_game.ExitRequested += LeaveGame;
		_game.BenchmarkFinished += () =>
		{
			if (_options.TryGetValue("screenshot", out var path)) SaveScreenshotAndQuit(path);
			else GetTree().Quit();
		};
		AddChild(_game);
	}

	/// <summary>
	/// Searches depth-first and stops at the first button whose text matches. It emits Pressed
	/// directly, so the button's state does not block the press.
	/// </summary>
	private static bool Press(Node node, string label)
	{
		if (node is Button button && button.Text == label)
		{
			button.EmitSignal(BaseButton.SignalName.Pressed);
			return true;
		}
		foreach (var child in node.GetChildren())
			if (Press(child, label)) return true;
		return false;
	}

	private void LeaveGame()
	{
		_game?.QueueFree();
		_game = null;
		ShowMenu();
	}

	/// The same options drive automation. `--mode free|conquest|economy[:GOOD[:COUNT]]` is the win
	/// goal. Defaults: a 320x240 continent map, with one bot unless hosting.
	private Session SessionFromOptions()
	{
		// A replay overrides every other game option, and its path resolves through UserPath.
		if (_options.TryGetValue("replay", out var replay))
			return Session.Replay(UserPath(replay));
		var autoBuild = new Session.AutoBuild(int.Parse(Option("autobuild", "0")), int.Parse(Option("carriers", "4")));
		bool hasSpectate = _options.ContainsKey("spectate");
		// connect and join are aliases, and connect wins if both are given.
		if (_options.TryGetValue("connect", out var join) || _options.TryGetValue("join", out join))
			return Session.Join(join, Option("name", "Player"), autoBuild, hasSpectate, _options.GetValueOrDefault("pin"));
		// Expects "WxH", so "640x480" gives width 640 and height 480.
		var size = Option("size", "320x240").Split('x');
		bool hasHost = _options.TryGetValue("host", out var hostValue);
		int width = int.Parse(size[0]), height = int.Parse(size[1]);
		// The default is one bot for a local game and none when hosting.
		int bots = int.Parse(Option("bots", hasHost ? "0" : "1"));
		var seed = ulong.Parse(Option("seed", "1"));
		var name = Option("name", hasHost ? "Host" : "You");
		int seats = hasHost ? int.Parse(Option("seats", "1")) : 0;
		// A bare --host is stored as "true" and so listens on 7777. "--host 9000" uses 9000.
		int? port = hasHost ? int.Parse(hostValue is "true" ? "7777" : hostValue!) : null;
		string? record = _options.TryGetValue("record", out var simPath) ? UserPath(simPath) : null;
		// Each fast-forward step adds 14 ticks per frame, so "--fast-forward 2" gives 28, and the
		// default of 0 gives none.
		int ticksPerFrame = int.Parse(Option("fast-forward", "0")) * 14;
		bool sandbox = _options.ContainsKey("sandbox");
		var parsed = default(MatchRules);
		// Without --mode the rules are null. An unparseable mode throws ArgumentException, which
		// StartGame catches and shows as a message.
		MatchRules? rules = _options.TryGetValue("mode", out var mode) ? MatchRules.TryParse(mode, out parsed)
			? parsed : throw new ArgumentException("--mode must be free, conquest or economy[:GOOD[:COUNT]].") : null;
		var aiLevel = Enum.Parse<AiLevel>(Option("ai-level", "normal"), ignoreCase: true);
		bool matchLobby = hasHost && _options.ContainsKey("lobby");
		var faction = Enum.Parse<Faction>(Option("faction", "forest"), ignoreCase: true);
		Faction? aiFaction = _options.TryGetValue("ai-faction", out var aiFactionText)
			? Enum.Parse<Faction>(aiFactionText, ignoreCase: true) : null;
		string? skirmish = _options.GetValueOrDefault("skirmish");
		// "--teams 1,1,2" becomes [1, 1, 2]. When the option is absent, the default ImmutableArray
		// is passed.
		var teams = _options.TryGetValue("teams", out var teamsText)
			? System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(teamsText.Split(',').Select(int.Parse).ToArray())
			: default(System.Collections.Immutable.ImmutableArray<int>);
		// Share codes apply only when hosting, and UPnP is on unless --no-upnp is given.
		return Session.Start(new LocalGame(width, height, bots, seed, name, hasSpectate, seats, port, record,
			ticksPerFrame, autoBuild, sandbox, rules, aiLevel, matchLobby, faction, aiFaction, skirmish, teams,
			_options.ContainsKey("trade-demo"), _options.ContainsKey("pioneer-demo"), _options.ContainsKey("work-demo"),
			_options.ContainsKey("hunt-demo"), _options.ContainsKey("siege-demo"), _options.ContainsKey("tower-demo"),
			Enum.Parse<MapKind>(Option("map", "continent"), ignoreCase: true), _options.ContainsKey("boat-demo"),
			hasHost && _options.ContainsKey("share-code"), !_options.ContainsKey("no-upnp")));
	}

	/// An absolute path passes through; relative ones resolve against `SETTLINGS_CWD` (the run directory) or the CWD.
	public static string UserPath(string path) => System.IO.Path.GetFullPath(path,
		Environment.GetEnvironmentVariable("SETTLINGS_CWD") is { Length: > 0 } root
			? root : Environment.CurrentDirectory);

	private async void SaveScreenshotAndQuit(string path)
	{
		// Waiting for the post-draw signal ensures the viewport texture holds a fully rendered
		// frame.
		await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		path = UserPath(path);
		// Creates any missing parent folders so SavePng can write to a new path.
		System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
		var error = GetViewport().GetTexture().GetImage().SavePng(path);
		GD.Print(error == Error.Ok ? "Screenshot saved to " + path : $"Screenshot failed: {error}");
		// Quits with code 0 even when saving failed, after printing the error.
		GetTree().Quit(0);
	}

	private void ParseOptions(string[] args)
	{
		for (int i = 0; i < args.Length; i++)
		{
			if (!args[i].StartsWith("--")) continue;
			// The next argument becomes the value unless it starts with "--", so "--seed 5
			// --sandbox" gives seed=5 and sandbox=true. Arguments without dashes that are not
			// taken as values are skipped.
			bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
			// A flag without a value reads as "true".
			_options[args[i][2..]] = hasValue ? args[++i] : "true";
		}
	}

	private string Option(string name, string fallback) => _options.GetValueOrDefault(name, fallback);
}
