/*
 * Drives Session in-process, without the client program: parsing addresses, how a LocalGame lays
 * out its seats and rules, and sessions run by calling Update in a polling loop, for a local game,
 * a recorded replay and a hosted lobby joined over loopback. Each loop sleeps and updates until
 * its condition holds or 500 rounds pass, then asserts the condition, so a stall fails instead of
 * hanging.
 */
using Settlings.Client;
using Settlings.Shared.Game;

namespace Settlings.Tests.Client;

public class SessionTests
{
    /// <summary>
    /// Surrounding spaces are trimmed, a bracketed IPv6 host loses its brackets, and an address
    /// without a port gets 7777; blank text throws FormatException.
    /// </summary>
    [Theory]
    [InlineData(" 10.0.0.2:9000 ", "10.0.0.2", 9000)]
    [InlineData("[::1]:9000", "::1", 9000)]
    [InlineData("::1", "::1", 7777)]
    [InlineData("   ", null, 0)]
    public void AnAddressGivesItsHostAndPort(string text, string? host, int port)
    {
        if (host is null) Assert.Throws<FormatException>(() => Session.ParseAddress(text));
        else Assert.Equal((host, port), Session.ParseAddress(text));
    }

    [Fact]
    public void ALocalGameSeatsThePlayerThenOthersThenItsBots()
    {
        var game = new LocalGame(Bots: 2, RemoteSeats: 1, Faction: Faction.Steppe, BotLevel: AiLevel.Hard, Match: MatchRules.Economy());

        // The player's open seat takes the asked faction, then comes one open seat for the remote
        // player, then the two hard bots, given desert and forest.
        Assert.Equal<Slot>([Slot.Open with { Faction = Faction.Steppe }, Slot.Open, Slot.Ai(AiLevel.Hard, Faction.Desert), Slot.Ai(AiLevel.Hard, Faction.Forest)],
            game.Settings.Slots);
        // A sandbox plays free rules on open land, whatever was asked.
        var sandbox = game with { Sandbox = true };
        Assert.Equal((MatchRules.Free, MapKind.Open), (sandbox.Settings.Match, sandbox.Settings.Map));
        // Teams must name one team for each player, before anything is made.
        Assert.Throws<ArgumentException>(() => Session.Start(game with { RemoteSeats = 0, Teams = [1, 2] }));
    }

    [Fact]
    public void ALocalGameAgainstTheAiRunsWhileTheSessionUpdates()
    {
        using var session = Session.Start(new LocalGame(96, 96, Seed: 7, Faction: Faction.Desert, BotLevel: AiLevel.Easy,
            Match: MatchRules.Economy(), FastForwardTicks: 28));
        var world = session.Local.World!;
        Assert.Equal((0, Faction.Desert, Faction.Forest, MatchRules.Economy(), 28),
            (world.PlayerId, world.Faction, world.FactionOf(1), world.Match, world.Tick));

        session.Speed = 20;
        // Speed 20 lets the world get 70 ticks past the 28 fast-forwarded ones, to tick 98, within
        // at most 500 rounds of 10 ms.
        for (var i = 0; i < 500 && world.Tick < 28 + 14 * 5; i++)
        {
            Thread.Sleep(10);
            session.Update();
        }

        Assert.Null(session.Fault);
        Assert.True(world.Tick >= 28 + 14 * 5, $"tick {world.Tick}");
    }

    [Fact]
    public void ARecordedLocalGameIsWatchedToItsEnd()
    {
        var path = Path.GetTempFileName();
        try
        {
            // The using block starts the recorded game and disposes of it at once; the replay must
            // still reach at least the 70 fast-forward ticks from the file.
            using (Session.Start(new LocalGame(96, 96, Seed: 7, BotLevel: AiLevel.Easy, RecordPath: path, FastForwardTicks: 70))) { }

            using var replay = Session.Replay(path);
            replay.Speed = 50;
            for (var i = 0; i < 500 && !replay.ReplayFinished; i++)
            {
                Thread.Sleep(10);
                replay.Update();
            }
            replay.Update();

            Assert.True(replay.ReplayFinished);
            Assert.Null(replay.Fault);
            Assert.True(replay.Local.World!.Tick >= 70, $"tick {replay.Local.World.Tick}");
            Assert.True(replay.Local.World.IsSpectator);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AHostedLobbyIsJoinedByAddressAndStarts()
    {
        using var host = Session.Start(new LocalGame(96, 96, Bots: 1, Seed: 7, Name: "Host", BotLevel: AiLevel.Easy,
            RemoteSeats: 1, ListenPort: 0, Lobby: true, OpenPort: false));
        // With ListenPort 0 the system picks a free port, and the guest reads it back from
        // host.ListenPort.
        using var guest = Session.Join($"127.0.0.1:{host.ListenPort}", "Guest", default);
        bool Until(Func<bool> done)
        {
            for (var i = 0; i < 500 && !done(); i++)
            {
                Thread.Sleep(10);
                host.Update();
                guest.Update();
            }
            return done();
        }

        Assert.True(Until(() => guest.Local.Lobby?.YourSlot == 1), "the guest has no seat");
        guest.Local.SetReady(true);
        Assert.True(Until(() => host.Local.Lobby!.Seats[1].Ready));
        host.Local.StartGame();
        Assert.True(Until(() => guest.Local.World?.Tick > 14), "the match did not reach the guest");

        // The host is player 0 and the guest player 1, and the one bot makes a third player.
        Assert.Equal((0, 1, 3), (host.Local.World!.PlayerId, guest.Local.World!.PlayerId, guest.Local.World.PlayerCount));
        Assert.Null(host.Fault);
    }
}
