// Engine stand-in: the part of the Godot engine that starts a project and runs its frames. No renderer, no
// window: what a player would read is printed when the program quits. Start it as Godot is started:
//   dotnet run --project stubs/Godot -- --path 008_SettlingsClient -- [client options]
namespace Godot;

public static class EngineLoop
{
	private static readonly Queue<Action> Deferred = new();
	private static readonly System.Collections.Concurrent.ConcurrentQueue<string> Typed = new();
	private static SceneTree _tree;

	internal static Window Root => _tree.Root;
	internal static bool InputHandled { get; set; }

	/// Runs at the end of the frame, after drawing, in the order asked.
	internal static void Defer(Action action) => Deferred.Enqueue(action);

	/// A callback into the game: an exception it lets out is logged, as Godot logs it, and the frame goes on.
	internal static void Call(Action callback)
	{
		try
		{
			callback();
		}
		catch (Exception e)
		{
			Console.Error.WriteLine($"ERROR: {e}");
		}
	}

	public static int Main(string[] args)
	{
		int split = Array.IndexOf(args, "--");
		string[] engineArgs = split < 0 ? args : args[..split];
		OS.UserArgs = split < 0 ? [] : args[(split + 1)..];
		int path = Array.IndexOf(engineArgs, "--path");
		ProjectSettings.ResourceRoot = System.IO.Path.GetFullPath(path >= 0 && path + 1 < engineArgs.Length ? engineArgs[path + 1] : ".");
		if (!System.IO.File.Exists(System.IO.Path.Combine(ProjectSettings.ResourceRoot, "project.godot")))
		{
			Console.Error.WriteLine($"ERROR: No project.godot in {ProjectSettings.ResourceRoot}; pass the client's folder with --path.");
			return 1;
		}
		string data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg
			: System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
		ProjectSettings.UserRoot = System.IO.Path.Combine(data, "godot", "app_userdata", "Settlings");
		System.IO.Directory.CreateDirectory(ProjectSettings.UserRoot);
		// The keyboard is the console: each line typed is a key pressed and released (see Type).
		new Thread(() => { while (Console.ReadLine() is { } line) Typed.Enqueue(line); }) { IsBackground = true }.Start();
		return Run(new Settlings.Client.Main { Name = "Main" });
	}

	/// The main scene under the root window (1152x648), then frames until Quit or Ctrl+C.
	private static int Run(Node main)
	{
		var root = new Window { Name = "root" };
		_tree = new SceneTree(root);
		ConsoleCancelEventHandler stop = (_, e) => { e.Cancel = true; _tree.Quit(0); };
		Console.CancelKeyPress += stop;
		try
		{
			root.Enter(_tree);
			root.AddChild(main);
			var clock = System.Diagnostics.Stopwatch.StartNew();
			double last = 0, second = 0;
			int frames = 0;
			while (_tree.ExitCode is null)
			{
				double now = clock.Elapsed.TotalSeconds;
				Frame(now - last);
				last = now;
				frames++;
				if (now - second >= 1)
				{
					Engine.FramesPerSecond = frames / (now - second);
					second = now;
					frames = 0;
				}
				if (DisplayServer.Vsync != DisplayServer.VSyncMode.Disabled)
				{
					double wait = last + 1.0 / 60 - clock.Elapsed.TotalSeconds;
					if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
				}
			}
			PrintTexts(root, 0);
			// Quitting frees the tree: each node leaves it, and its _ExitTree runs.
			foreach (var child in root.Children.Reverse().ToArray()) root.RemoveChild(child);
			return _tree.ExitCode.Value;
		}
		finally
		{
			Console.CancelKeyPress -= stop;
		}
	}

	/// One frame: queued input, _Process in tree order, container layout, _Draw where asked, FramePostDraw, then deferred calls and frees.
	private static void Frame(double delta)
	{
		// Input meets the layout the last frame was drawn with.
		while (Typed.TryDequeue(out var line)) Type(line);
		while (Input.Queued.TryDequeue(out var @event)) Dispatch(@event);
		foreach (var node in InTreeOrder(Root).ToArray())
		{
			if (node.Tree is null) continue;
			Call(() => node._Process(delta));
			if (node is Timer timer) Call(() => timer.Count(delta));
		}
		Layout();
		foreach (var node in InTreeOrder(Root).ToArray())
			if (node is CanvasItem { RedrawQueued: true, Tree: not null } item && item.IsVisibleInTree())
			{
				item.RedrawQueued = false;
				Call(item._Draw);
			}
		RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw);
		while (Deferred.TryDequeue(out var action)) Call(action);
	}

	/// Containers place their children, outer ones first.
	private static void Layout()
	{
		Control.Measured = new();
		foreach (var node in InTreeOrder(Root))
			if (node is Container container && container.IsVisibleInTree()) container.Sort();
		Control.Measured = null;
	}

	private static IEnumerable<Node> InTreeOrder(Node node)
	{
		yield return node;
		foreach (var child in node.Children)
			foreach (var below in InTreeOrder(child))
				yield return below;
	}

	/// A key named as in Key, after the modifiers held with it: "F11", "Alt+Enter".
	private static void Type(string line)
	{
		string[] parts = line.Trim().Split('+');
		if (!Enum.TryParse(parts[^1], out Key key))
		{
			Console.Error.WriteLine($"ERROR: No key named \"{parts[^1]}\".");
			return;
		}
		foreach (bool pressed in new[] { true, false })
			Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = pressed, AltPressed = parts.Contains("Alt"),
				CtrlPressed = parts.Contains("Ctrl"), ShiftPressed = parts.Contains("Shift") });
	}

	/// A mouse event goes to the topmost Control under the pointer and up through the Controls that pass
	/// it; what no Control takes goes to _UnhandledKeyInput and _UnhandledInput, last node first.
	private static void Dispatch(InputEvent @event)
	{
		InputHandled = false;
		if (@event is InputEventMouse mouse)
		{
			Root.MousePosition = mouse.Position;
			Control target = null;
			foreach (var node in InTreeOrder(Root).Reverse())
				if (node is Control control && control.Parent is not Control && control.IsVisibleInTree()
					&& control.ControlAt(mouse.Position) is { } hit)
				{
					target = hit;
					break;
				}
			for (var control = target; control is not null && !InputHandled; control = control.Parent as Control)
			{
				if (control.MouseFilter == Control.MouseFilterEnum.Ignore) continue;
				// A Control reads the pointer in its own rectangle's terms.
				mouse.Position -= control.GlobalRect().Position;
				Call(() => control._GuiInput(@event));
				mouse.Position = Root.MousePosition;
				if (control.MouseFilter == Control.MouseFilterEnum.Stop) InputHandled = true;
			}
		}
		var listeners = InTreeOrder(Root).Where(node => !InHiddenWindow(node)).Reverse().ToArray();
		if (@event is InputEventKey)
			foreach (var node in listeners)
			{
				if (InputHandled) return;
				if (node.Tree is not null) Call(() => node._UnhandledKeyInput(@event));
			}
		foreach (var node in listeners)
		{
			if (InputHandled) return;
			if (node.Tree is not null) Call(() => node._UnhandledInput(@event));
		}
	}

	private static bool InHiddenWindow(Node node)
	{
		for (; node is not null; node = node.Parent)
			if (node is Window { Visible: false }) return true;
		return false;
	}

	/// What a player would read: each shown Label, Button (an OptionButton's selected item), LineEdit,
	/// dialog and tab bar (the shown tab in brackets), indented by depth.
	private static void PrintTexts(Node node, int depth)
	{
		string text = node switch
		{
			Label label => label.Text,
			Button button => button.Text,
			LineEdit edit => edit.Text,
			AcceptDialog dialog => string.Join("  ", new[] { dialog.Title, dialog.DialogText, $"[{dialog.OkButtonText}]",
				dialog is ConfirmationDialog confirm ? $"[{confirm.CancelButtonText}]" : null }.Where(part => part is { Length: > 0 })),
			TabContainer tabs => string.Join(" ", tabs.Children.OfType<Control>().Select(tab => tab.Visible ? $"[{tab.Name}]" : tab.Name.ToString())),
			_ => null,
		};
		if (node is CanvasItem item && !item.IsVisibleInTree() || InHiddenWindow(node)) return;
		if (!string.IsNullOrEmpty(text)) Console.WriteLine(new string(' ', depth * 2) + text.Replace("\n", " / "));
		foreach (var child in node.Children) PrintTexts(child, depth + 1);
	}
}
