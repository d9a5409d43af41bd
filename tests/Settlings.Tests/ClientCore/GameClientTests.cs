/*
 * Drives GameClient against in-process servers over the loopback transport: lobby settings and
 * faction changes, a placement the server refuses, rejoining after the line drops, and a ChainBot
 * building a production chain. Run is the shared loop, also used by GameClientCommandTests. It
 * takes the tick as an action, so the same loop can drive a LobbyServer, a GameServer or a closure
 * that also collects results.
 */
using Settlings.Client.Core;
using Settlings.Client.Core.Bots;
using Settlings.Protocol;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;
using Settlings.Transport;

namespace Settlings.Tests.ClientCore;

public class GameClientTests
{
    // The server loop's order: each client polls before every tick, and once more at the end.
    internal static void Run(Action tick, int ticks, params GameClient[] clients)
    {
        // The final poll after the loop delivers whatever the last tick sent.
        for (var i = 0; i < ticks; i++)
        {
            foreach (var client in clients) client.Poll();
            tick();
        }
        foreach (var client in clients) client.Poll();
    }

    [Fact]
    public void LobbyCallsChangeTheSettingsAndTheFaction()
    {
        var loopback = new LoopbackServer();
        // The host takes the open slot 0; slot 1 is an AI.
        var lobby = new LobbyServer(loopback, GameSettings.Default with { Width = 96, Height = 96, Slots = [Slot.Open, Slot.Ai()] });
        using var host = new GameClient(loopback.Connect(), "Host");
        // Two ticks let the host join before it asks for changes.
        Run(lobby.Tick, 2, host);

        // Copying the lobby's current settings means only Seed changes.
        host.ChangeSettings(lobby.Settings with { Seed = 99 });
        host.ChooseFaction(Faction.Desert);
        Run(lobby.Tick, 2, host);

        // Read back from the lobby state the server sends, so this proves the round trip and not
        // just the local call.
        Assert.Equal(99ul, host.Lobby!.Settings.Seed);
        Assert.Equal(Faction.Desert, host.Lobby.Settings.Slots[0].Faction);
    }

    [Fact]
    public void ARefusedPlacementResolvesWithItsReasonAndShowsNothing()
    {
        var loopback = new LoopbackServer();
        var server = new GameServer(Scenarios.Generate(new ScenarioSpec(96, 96, 1, 7)), loopback);
        using var client = new GameClient(loopback.Connect(), "Ann");
        Run(server.Tick, 3, client);
        var outcomes = new List<CommandOutcome>();
        client.CommandResolved += (_, outcome) => outcomes.Add(outcome);

        // (200, 200) lies outside the 96 by 96 map, hence OutOfBounds.
        var off = new HexCoord(200, 200);
        client.PlaceBuilding(BuildingType.Woodcutter, off);
        Run(server.Tick, 3, client);

        Assert.Equal([CommandOutcome.OutOfBounds], outcomes);
        Assert.DoesNotContain(client.World!.Buildings.Values, b => b.Type == BuildingType.Woodcutter);
        Assert.Equal(0, client.Commands.PendingCount);
    }

    // A redial that throws counts as another drop, and the one after it gets through.
    [Theory, InlineData(false), InlineData(true)]
    public void AfterTheTransportDropsTheClientRejoinsItsSeat(bool firstRedialThrows)
    {
        var loopback = new LoopbackServer();
        var server = new GameServer(Scenarios.Generate(new ScenarioSpec(96, 96, 1, 7)), loopback);
        LoopbackClient? line = null;
        var clock = 0L;
        var dials = 0;
        // The dial counts its calls: the first is the initial connect, and the second, the first
        // redial, throws when firstRedialThrows; otherwise it connects and keeps the line for the
        // test to cut. The clock only moves when the test advances it.
        using var client = new GameClient(() => ++dials == 2 && firstRedialThrows ? throw new System.Net.Sockets.SocketException() : line = loopback.Connect(),
            "Ann", reconnect: new ReconnectPolicy(FirstDelayMs: 10), clockMs: () => clock);
        Run(server.Tick, 3, client);

        line!.SimulateNetworkLoss();
        // Each step advances the clock 100 ms, far past the 10 ms first delay, for at most 200
        // steps until a rejoin is counted.
        for (var i = 0; i < 200 && client.Rejoins == 0; i++)
        {
            clock += 100;
            Run(server.Tick, 1, client);
        }

        Assert.Equal(1, client.Rejoins);
        Assert.False(client.Disconnected);
        // The rejoin gives back seat 0, not a new player.
        Assert.Equal(0, client.World!.PlayerId);
    }

    [Fact]
    public void ChainBotBuildsAChain()
    {
        var loopback = new LoopbackServer();
        var server = new GameServer(Scenarios.Generate(new ScenarioSpec(128, 128, 1, 7, Sandbox: true)), loopback);
        using var client = new GameClient(loopback.Connect(), "Bot");
        var bot = new ChainBot(client);
        // The bot issues its commands before each tick, so the following poll sends them; at most
        // 400 ticks.
        for (var i = 0; i < 400 && !bot.Done; i++)
        {
            bot.Update();
            Run(server.Tick, 1, client);
        }

        // On failure the message lists what the bot gave up on.
        Assert.True(bot.Done, string.Join("; ", bot.GaveUpOn));
        var ours = client.World!.Buildings.Values.Where(b => b.Player == 0).Select(b => b.Type).ToHashSet();
        // All four building types must be among player 0's buildings; other types may be there
        // too.
        Assert.Superset(new HashSet<BuildingType> { BuildingType.Storage, BuildingType.Sawmill, BuildingType.Woodcutter, BuildingType.Forester }, ours);
    }
}
