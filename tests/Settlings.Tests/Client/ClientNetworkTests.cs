using System.Text.RegularExpressions;
using Settlings.Client;
using Settlings.Stubs;
using Settlings.Tests.ServerHost;
using static Settlings.Tests.Transport.TransportTests;

namespace Settlings.Tests.Client;

/// <summary>
/// The client's network jobs run from Main on the engine stand-in: hosting a lobby that a second client joins,
/// joining the dedicated server, recording and replaying, and a game that outlives its host.
/// </summary>
public class ClientNetworkTests
{
    /// <summary>The HUD clock's last reading, in seconds.</summary>
    private static int Clock(string output)
    {
        var last = Regex.Matches(output, @"^\s+(\d+):(\d\d)   ", RegexOptions.Multiline).Last();
        return int.Parse(last.Groups[1].Value) * 60 + int.Parse(last.Groups[2].Value);
    }

    [Fact]
    public void AHostSharesACodeAndTheClientThatJoinsByItTakesASeatAndBothPlay()
    {
        using var link = new LinkServiceStub(42120);
        var environment = new Dictionary<string, string> { ["SOLLARIX_LINK"] = link.Address.ToString() };
        // Start is pressed well after the second client has joined and pressed Ready.
        using var host = new ClientProgram(environment, "--host", "42121", "--lobby", "--seats", "1", "--share-code", "--no-upnp",
            "--size", "128x96", "--no-sound", "--click", "Start", "--click-frame", "600");
        host.WaitFor("[link] Join code ");
        var code = Regex.Match(host.Output, @"Join code (\w+)").Groups[1].Value;
        using var guest = new ClientProgram(environment, "--join", code, "--name", "Ann", "--no-sound",
            "--click", "Ready", "--click-frame", "120", "--screenshot", "g.png", "--frames", "900");
        Assert.Equal(0, guest.Exit());
        Assert.Equal(0, host.Interrupt());

        Assert.Contains($"[link] {code} is 127.0.0.1:42121", guest.Output);
        Assert.Contains("Hosting: Join code " + code, host.Output);
        Assert.DoesNotContain("[router]", host.Output);
        // Both left the lobby for the game and saw its clock run.
        foreach (var output in new[] { host.Output, guest.Output })
        {
            Assert.True(output.Contains("Stock: Plank") && !output.Contains("Lobby") && Clock(output) >= 2, output);
        }
    }

    [Fact]
    public void ClientsJoinTheDedicatedServerOverUdpWebSocketsAndPinnedSecureWebSockets()
    {
        using var server = new ProgramRuns.Server("--lobby", "--port", "42130", "--players", "2", "--width", "128", "--height", "96",
            "--ws-port", "42131", "--wss-port", "42132");
        var pin = server.WaitFor("fingerprint: ([0-9A-F]+)").Groups[1].Value;
        server.WaitFor("lobby open");
        // The first to sit is the lobby's host; a scripted host starts the match at once.
        using var udp = new ClientProgram("--join", "127.0.0.1:42130", "--name", "Ann", "--no-sound", "--screenshot", "a.png", "--frames", "300");
        server.WaitFor("Starting:", TimeSpan.FromSeconds(60));
        using var ws = new ClientProgram("--join", "ws://127.0.0.1:42131", "--name", "Bea", "--no-sound", "--screenshot", "b.png", "--frames", "240");
        using var wss = new ClientProgram("--join", "wss://127.0.0.1:42132", "--pin", pin, "--spectate", "--name", "Cid", "--no-sound",
            "--screenshot", "c.png", "--frames", "240");
        Assert.Equal(0, ws.Exit());
        Assert.Equal(0, wss.Exit());
        Assert.Equal(0, udp.Exit());

        Assert.Contains("Ann took slot 1.", server.Output);
        Assert.Contains("Player 1 (Bea) joined", server.Output);
        Assert.Contains("Spectator Cid joined", server.Output);
        Assert.Contains("Stock: Plank", udp.Output);
        Assert.Contains("Stock: Plank", ws.Output);
        Assert.Matches(@"\d:\d\d   watching", wss.Output);
    }

    [Fact]
    public void ARecordedGameReplaysToTheEndOfTheRecording()
    {
        using var recording = new ClientProgram("--bots", "1", "--size", "128x96", "--seed", "4", "--no-sound", "--record", "match.replay",
            "--screenshot", "r.png", "--seconds", "2");
        Assert.Equal(0, recording.Exit());
        var (exit, output) = ClientProgram.Run("--replay", Path.Combine(recording.Folder, "match.replay"), "--no-sound",
            "--screenshot", "p.png", "--seconds", "6");

        Assert.Equal(0, exit);
        Assert.Contains("REPLAY replay ended", output);
        Assert.True(Clock(output) >= 1, output);
    }

    [Fact]
    public void WhenTheHostQuitsAJoinedClientTakesOverAndTheGameGoesOn()
    {
        // The host's scripted run starts the match by itself (again, should one sit down just as it starts)
        // and quits after eight seconds; the two that joined (pressing Ready should they find the lobby) play on.
        using var host = new ClientProgram("--host", "42140", "--lobby", "--seats", "2", "--size", "128x96", "--no-upnp", "--no-sound",
            "--screenshot", "h.png", "--seconds", "8");
        var guests = new[] { "Ann", "Bob" }.Select(name => new ClientProgram("--join", "127.0.0.1:42140", "--name", name, "--no-sound",
            "--click", "Ready", "--click-frame", "120", "--screenshot", "g.png", "--seconds", "24")).ToList();
        try
        {
            Assert.Equal(0, host.Exit());
            foreach (var guest in guests) Assert.Equal(0, guest.Exit());

            var outputs = string.Join("\n", guests.Select(g => g.Output)) + "\n" + host.Output;
            Assert.All(guests, g => Assert.True(g.Output.Contains("[migration] Lost the host (Host)."), outputs));
            Assert.Single(Regex.Matches(outputs, @"\[migration\] Hosting from tick \d+ \(epoch 1\)"));
            // The world's clock ran on well past the moment the host left.
            Assert.All(guests, g => Assert.True(Clock(g.Output) >= Clock(host.Output) + 5, outputs));
        }
        finally
        {
            foreach (var guest in guests) guest.Dispose();
        }
    }

    [Fact]
    public void TheHostingPlayerHoldsTheFirstSeatThoughAJoinerGreetsBeforeItsFirstFrame()
    {
        using var host = Session.Start(new LocalGame(128, 96, Bots: 0, Name: "Host", RemoteSeats: 1, ListenPort: 42150, Lobby: true,
            OpenPort: false));
        using var guest = Session.Join("127.0.0.1:42150", "Ann", default);
        Until(() => guest.Local.Lobby is not null, guest.Update);
        Until(() => host.Local.Lobby is not null, host.Update);

        Assert.True(host.Local.IsHost);
        Assert.Equal(0, host.Local.Lobby!.YourSlot);
    }
}
