using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Settlings.Client.Core;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Sim;
using Settlings.Sim.Replays;
using Settlings.Stubs;
using Settlings.Transport;
using Settlings.Transport.Linking;

namespace Settlings.Tests.ServerHost;

/// <summary>
/// The server program as its own process, through its Main. Each run is bounded and killed if a
/// test ends before it stops; it listens on a free UDP port (--port 0) unless a test needs the port
/// beforehand. The bounds are wide, for a child process on a busy machine. The tests come in two
/// classes so that their runs, which mostly wait, overlap.
/// </summary>
public abstract class ProgramRuns
{
    protected const int SigInt = 2, SigTerm = 15;
    protected static readonly string[] Small = ["--width", "96", "--height", "96"];

    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(15);

    [DllImport("libc")]
    private static extern int kill(int pid, int signal);

    protected static void Until(Func<bool> done, Action poll)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < Bound, "timed out");
            poll();
            Thread.Sleep(5);
        }
    }

    /// <summary>The server program as a child process; the client's tests join it too.</summary>
    internal sealed class Server : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _output = [];

        public Server(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") {
                RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory,
            };
            start.ArgumentList.Add("Settlings.Server.Host.dll");
            foreach (var arg in args) start.ArgumentList.Add(arg);
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.Add(e.Data ?? ""); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.Add(e.Data ?? ""); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_output) return string.Join("\n", _output); } }

        /// <summary>The first match in what the program printed, waited for.</summary>
        public Match WaitFor(string pattern, TimeSpan? bound = null)
        {
            var clock = Stopwatch.StartNew();
            while (Regex.Match(Output, pattern) is { Success: false })
            {
                Assert.True(clock.Elapsed < (bound ?? Bound) && !_process.HasExited, $"no '{pattern}' in:\n{Output}");
                Thread.Sleep(10);
            }
            return Regex.Match(Output, pattern);
        }

        public int Port => int.Parse(WaitFor(@"UDP port (\d+)").Groups[1].Value);

        /// <summary>Exits with the code, waited for.</summary>
        public int Exit()
        {
            Assert.True(_process.WaitForExit(Bound), $"still running:\n{Output}");
            _process.WaitForExit();
            return _process.ExitCode;
        }

        /// <summary>Signals the program as Ctrl+C or SIGTERM would, and sees it stop cleanly.</summary>
        public void Stop(int signal = SigTerm)
        {
            kill(_process.Id, signal);
            Assert.Equal(0, Exit());
            Assert.Contains("Stopped.", Output);
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }

    /// <summary>A client that dials again should the server be slow to answer.</summary>
    protected static GameClient Join(int port, string name, ClientRole role = ClientRole.Player) =>
        new(() => new LiteNetClient("127.0.0.1", port), name, role, new ReconnectPolicy());

    /// <summary>A recording the server made: one that loads, ends cleanly, and holds the AI seat's buildings.</summary>
    protected static void AssertAiBuilt(string path, int ai)
    {
        var replay = Replay.Load(path);
        Assert.NotNull(replay.EndTick);
        Assert.Contains(replay.Commands.Values.SelectMany(c => c), c => c.Player == ai && c.Kind == CommandKind.PlaceBuilding);
    }

    /// <summary>A short match recorded to a file as the server records one.</summary>
    protected static string Record(int ticks)
    {
        var path = Path.GetTempFileName();
        var scenario = Scenarios.Generate(new ScenarioSpec(96, 96, 2, 5));
        using var recorder = ReplayRecorder.Create(path, scenario);
        for (var i = 0; i < ticks; i++)
        {
            recorder.BeforeStep(scenario.World, []);
            scenario.World.Step();
            recorder.AfterStep(scenario.World);
        }
        recorder.Finish(scenario.World);
        return path;
    }
}

/// <summary>Jobs 1-4 and 6: the games it serves.</summary>
public class ProgramTests : ProgramRuns
{
    [Fact]
    public void LobbySeatsAPlayerWhoStartsAndItsAiBuildsOnRecord()
    {
        var path = Path.GetTempFileName();
        try
        {
            using (var server = new Server(["--lobby", "--players", "1", "--ai", "hard", .. Small, "--port", "0", "--record", path]))
            using (var client = Join(server.Port, "Ann"))
            {
                Until(() => client.Lobby?.YourSlot == 0, client.Poll);
                // Pressed until the match is on, so presses reach the game while it is made.
                Until(() => client.World is not null, () => { client.StartGame(); client.Poll(); });
                Until(() => client.World!.Tick >= 14, client.Poll);
                server.Stop();
            }
            AssertAiBuilt(path, 1);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DirectGameSeatsAPlayerAtItsStartAndItsAiBuildsOnRecord()
    {
        var path = Path.GetTempFileName();
        try
        {
            using (var server = new Server(["--players", "1", "--ai", "hard", .. Small, "--port", "0", "--record", path]))
            using (var client = Join(server.Port, "Ann"))
            {
                Until(() => client.World is { Tick: >= 14 }, client.Poll);
                Assert.Equal(0, client.World!.PlayerId);
                Assert.Contains(client.World.Buildings.Values, b => b.Player == 0 && b.Tile == client.World.StartTile);
                server.WaitFor(@"Player 0 \(Ann\) joined");
                server.Stop();
            }
            AssertAiBuilt(path, 1);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ReplayIsWatchedToItsEnd()
    {
        var path = Record(14);
        try
        {
            using var server = new Server("--replay", path, "--port", "0");
            using var client = Join(server.Port, "Watcher");
            Until(() => client.World is { Tick: 14 }, client.Poll);
            Assert.True(client.IsSpectator);
            server.Stop();
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void WebSocketClientsJoinTheWssOnePinnedToThePrintedFingerprint()
    {
        using var server = new Server(["--ws-port", "0", "--wss-port", "0", .. Small, "--port", "0"]);
        var pin = server.WaitFor("clients pin this fingerprint: (\\S+)").Groups[1].Value;
        using var secure = new GameClient(new WebSocketClient(new Uri($"wss://127.0.0.1:{server.WaitFor(@"wss://<host>:(\d+)").Groups[1].Value}/play"),
            new WebSocketClientOptions { PinnedCertificateSha256 = pin }), "Wes");
        using var plain = new GameClient(new WebSocketClient(new Uri($"ws://127.0.0.1:{server.WaitFor(@" ws://<host>:(\d+)").Groups[1].Value}/play")), "Ola");
        Until(() => secure.World is not null && plain.World is not null, () => { secure.Poll(); plain.Poll(); });
        server.Stop();
    }
}

/// <summary>Jobs 5 and 7-10: what it does around a game.</summary>
public class ProgramHostTests : ProgramRuns
{
    [Fact]
    public void VerifyReplayPassesARecordAndFailsAChangedOne()
    {
        var path = Record(14);
        try
        {
            using (var server = new Server("--verify-replay", path)) Assert.Equal(0, server.Exit());

            // The end record's state hash is the file's last eight bytes.
            var bytes = File.ReadAllBytes(path);
            bytes[^1] ^= 0xFF;
            File.WriteAllBytes(path, bytes);
            using (var server = new Server("--verify-replay", path)) Assert.Equal(1, server.Exit());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task AnnouncedJoinCodeLeadsToThisServer()
    {
        using var link = new LinkServiceStub();
        // The announcement names the port asked for, so it is fixed here.
        using var server = new Server(["--announce", "--announce-as", "127.0.0.1", "--link-service", link.Address.ToString(), .. Small, "--port", "47731"]);
        var code = server.WaitFor(@"Join code (\S+) ").Groups[1].Value;
        using var service = new LinkService(link.Address);
        Assert.Equal("127.0.0.1:47731", (await service.Lookup(code)).ConnectString);
        server.Stop();
    }

    [Fact]
    public void UpnpWithoutARouterSaysSoAndServesOn()
    {
        // The message names the port asked for, so it is fixed here.
        using var server = new Server(["--upnp", .. Small, "--port", "47732"]);
        server.WaitFor("UDP port 47732 wasn't opened on the router: no router");
        using var client = Join(47732, "Ann");
        Until(() => client.World is not null, client.Poll);
        server.Stop();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CtrlCStopsIt(bool lobby)
    {
        using var server = new Server([.. lobby ? ["--lobby"] : Array.Empty<string>(), .. Small, "--port", "0"]);
        // A client served shows the program is past setting up its handlers.
        using var client = Join(server.Port, "Ann");
        Until(() => client.Lobby is not null || client.World is not null, client.Poll);
        server.Stop(SigInt);
    }

    [Theory]
    [InlineData("--verify-replay", "--bogus", "1")]
    [InlineData("--verify-replay", "--port")]
    [InlineData("--mode must be", "--mode", "war")]
    [InlineData("--ai takes", "--ai", "easy,silly")]
    [InlineData("sides 96-1024", "--width", "20")]
    [InlineData("at most 8 seats", "--lobby", "--players", "9")]
    [InlineData("Can't read the replay: Could not find file", "--replay", "missing.replay")]
    [InlineData("Can't read the replay: Unreadable replay header", "--verify-replay", "Settlings.Server.Host.dll")]
    public void BadArgumentsExitWithTwoAndSayWhy(string reason, params string[] args)
    {
        using var server = new Server(args);
        Assert.Equal(2, server.Exit());
        Assert.Contains(reason, server.Output);
    }
}
