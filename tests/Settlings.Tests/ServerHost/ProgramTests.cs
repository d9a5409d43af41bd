using System.Diagnostics;
using Settlings.Server.Host;
using Settlings.Sim;
using Settlings.Sim.Replays;

namespace Settlings.Tests.ServerHost;

// Program.Main writes to the console, so these share one collection and never run side by side.
[Collection("Console")]
public class ProgramTests
{
    /// <summary>A short match recorded to a file as the server records one.</summary>
    private static string Record()
    {
        var path = Path.GetTempFileName();
        var scenario = Scenarios.Generate(new ScenarioSpec(96, 96, 2, 5));
        using (var recorder = ReplayRecorder.Create(path, scenario))
        {
            for (var i = 0; i < 300; i++)
            {
                recorder.BeforeStep(scenario.World, []);
                scenario.World.Step();
                recorder.AfterStep(scenario.World);
            }
            recorder.Finish(scenario.World);
        }
        return path;
    }

    [Fact]
    public void VerifyReplayPassesARecordAndFailsAChangedOne()
    {
        var path = Record();
        Assert.Equal(0, Program.Main(["--verify-replay", path]));

        // The end record's state hash is the file's last eight bytes.
        var bytes = File.ReadAllBytes(path);
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Equal(1, Program.Main(["--verify-replay", path]));
    }

    [Theory]
    [InlineData("--mode", "war")]
    [InlineData("--ai", "easy,silly")]
    [InlineData("--width", "20")]
    [InlineData("--lobby", "--players", "9")]
    public void BadSettingsExitWithTwo(params string[] args) => Assert.Equal(2, Program.Main(args));

    [Theory]
    [InlineData("--bogus", "1")]
    [InlineData("--port")]
    public void BadOptionsExitWithTwoAndTheOptionList(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Settlings.Server.Host.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(2, process.ExitCode);
        Assert.Contains("--verify-replay", error);
    }
}
