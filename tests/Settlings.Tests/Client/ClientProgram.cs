using System.Diagnostics;

namespace Settlings.Tests.Client;

/// <summary>
/// The client started as a user starts it on the engine stand-in (`Settlings.Client --path 008_SettlingsClient --
/// options`), in a folder of its own that is also its user:// folder, and ended within a time limit.
/// </summary>
internal sealed class ClientProgram : IDisposable
{
    internal static readonly string Project = FindProject();
    private readonly Process _process;
    private readonly System.Text.StringBuilder _output = new();

    public string Folder { get; } = Directory.CreateTempSubdirectory("settlings-client-").FullName;

    public ClientProgram(params string[] options) : this(Project, options)
    {
    }

    /// <summary>Started with these environment variables set as well, e.g. the link service's address.</summary>
    public ClientProgram(IReadOnlyDictionary<string, string> environment, params string[] options) : this(Project, options, environment)
    {
    }

    /// <summary>The client started on another project folder (its res://), such as a copy beside copied data.</summary>
    public ClientProgram(string project, string[] options, IReadOnlyDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Settlings.Client.dll"));
        start.ArgumentList.Add("--path");
        start.ArgumentList.Add(project);
        start.ArgumentList.Add("--");
        foreach (var option in options) start.ArgumentList.Add(option);
        start.Environment["XDG_DATA_HOME"] = Folder;
        start.Environment["SETTLINGS_CWD"] = Folder;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>What it printed so far, standard output and errors together.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>Runs the client with these options until it quits by itself; its exit code and output.</summary>
    public static (int Exit, string Output) Run(params string[] options)
    {
        using var client = new ClientProgram(options);
        return (client.Exit(), client.Output);
    }

    /// <summary>Waits until it quits; past the limit it is killed and the test fails.</summary>
    public int Exit(int seconds = 90)
    {
        if (!_process.WaitForExit(TimeSpan.FromSeconds(seconds)))
        {
            _process.Kill(true);
            Assert.Fail($"The client did not quit within {seconds} s:\n{Output}");
        }
        _process.WaitForExit();
        return _process.ExitCode;
    }

    /// <summary>Waits until its output holds the text.</summary>
    public void WaitFor(string text, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text))
        {
            if (_process.HasExited || DateTime.UtcNow > until)
                Assert.Fail($"No \"{text}\" from the client:\n{Output}");
            Thread.Sleep(100);
        }
    }

    /// <summary>Keys typed on the stand-in's keyboard, its standard input: "F11", "Alt+Enter".</summary>
    public void Type(string keys)
    {
        _process.StandardInput.WriteLine(keys);
        _process.StandardInput.Flush();
    }

    /// <summary>Ctrl+C, as a user stops it in a terminal.</summary>
    public int Interrupt()
    {
        Process.Start("kill", ["-INT", _process.Id.ToString()])!.WaitForExit();
        return Exit(30);
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
        Directory.Delete(Folder, true);
    }

    private static string FindProject()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "008_SettlingsClient", "project.godot")))
                return Path.Combine(dir.FullName, "008_SettlingsClient");
        throw new DirectoryNotFoundException("008_SettlingsClient");
    }
}
