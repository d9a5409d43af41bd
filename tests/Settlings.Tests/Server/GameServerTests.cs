/*
 * Tests GameServer and LobbyServer over the loopback transport. They cover joining, placing a
 * building and getting its result and frames, hellos the server refuses, lobby seating with a
 * start gated on readiness, and vision filtering of enemy settlers. Serve builds a server on a
 * fresh loopback and returns both, so tests can connect clients. Run is the same poll-then-tick
 * loop the client tests use.
 */
using System.Collections.Immutable;
using Settlings.Client.Core;
using Settlings.Protocol;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;
using Settlings.Transport;

namespace Settlings.Tests.Server;

public sealed class GameServerTests
{
    static (GameServer Server, LoopbackServer Loopback) Serve(ScenarioSpec spec)
    {
        var loopback = new LoopbackServer();
        return (new GameServer(Scenarios.Generate(spec), loopback), loopback);
    }

    /// <summary>Ticks the server as the server loop does, each client polling before every tick.</summary>
    static void Run(GameServer server, int ticks, params GameClient[] clients)
    {
        for (var i = 0; i < ticks; i++)
        {
            foreach (var client in clients) client.Poll();
            server.Tick();
        }
        foreach (var client in clients) client.Poll();
    }

    [Fact]
    public void A_client_over_loopback_is_welcomed_places_a_building_and_gets_its_result_and_frames()
    {
        var (server, loopback) = Serve(new(96, 96, 2, 7));
        using var client = new GameClient(loopback.Connect(), "Ann");
        Run(server, 3, client);
        var world = client.World!;
        Assert.Equal(0, world.PlayerId);

        // Picks the owned tile nearest the start that the client's own world says can take a
        // woodcutter; First throws if there is none.
        var tile = Enumerable.Range(0, world.Map.TileCount).Select(world.Map.CoordOf)
            .OrderBy(t => HexCoord.Distance(t, world.StartTile))
            .First(t => world.OwnerOf(t) == 0 && world.CanBuildAt(t, BuildingType.Woodcutter));
        CommandOutcome? outcome = null;
        client.CommandResolved += (_, result) => outcome = result;
        client.PlaceBuilding(BuildingType.Woodcutter, tile);
        // The tick before placing, to show frames kept arriving afterwards.
        var tick = world.Tick;
        Run(server, 3, client);

        Assert.Equal(CommandOutcome.Accepted, outcome);
        Assert.Equal(BuildingType.Woodcutter, world.BuildingAt(tile)?.Type);
        // The client's world is at the same tick as the server's.
        Assert.Equal(server.World.Tick, world.Tick);
        Assert.True(world.Tick > tick);
    }

    /// <summary>
    /// Decodes each raw message so the replies on a bare connection can be inspected.
    /// </summary>
    sealed class Listener : IClientTransportHandler
    {
        public readonly List<ServerMessage> Messages = [];
        public void OnConnected() { }
        public void OnDisconnected() { }
        public void OnMessage(ReadOnlySpan<byte> message) => Messages.Add(ProtocolCodec.ReadServer(message));
    }

    [Theory]
    [InlineData(ProtocolVersion.Current - 1, "Bob", RejectReason.VersionMismatch)]
    [InlineData(ProtocolVersion.Current, "ann", RejectReason.NameInUse)]
    [InlineData(ProtocolVersion.Current, "Bob", RejectReason.ServerFull)]
    public void A_hello_the_server_cannot_seat_is_refused_with_its_reason(int version, string name, RejectReason reason)
    {
        var (server, loopback) = Serve(new(96, 96, 1, 7));
        using var ann = new GameClient(loopback.Connect(), "Ann");
        Run(server, 2, ann);

        // A bare connection sends a hand-built Hello, bypassing GameClient's handshake.
        var raw = loopback.Connect();
        var writer = new ProtocolWriter(64);
        ProtocolCodec.Write(writer, new HelloMessage((ushort)version, name));
        // Only the bytes written are sent, not the writer's whole buffer.
        raw.Send(writer.WrittenSpan);
        var listener = new Listener();
        Run(server, 2, ann);
        // Polled after the ticks so the server's reply has arrived.
        raw.Poll(listener);

        Assert.Equal(reason, Assert.IsType<HandshakeRejectedMessage>(Assert.Single(listener.Messages)).Reason);
        // The seated player's frames keep coming.
        Assert.Equal(server.World.Tick, ann.World!.Tick);
    }

    [Fact]
    public void The_lobby_seats_two_clients_and_starts_when_the_host_asks()
    {
        var loopback = new LoopbackServer();
        var settings = GameSettings.Default with { Width = 96, Height = 96, Slots = [Slot.Open, Slot.Open] };
        var lobby = new LobbyServer(loopback, settings);
        using var host = new GameClient(loopback.Connect(), "Host");
        using var guest = new GameClient(loopback.Connect(), "Guest");
        // Polls before and after each lobby tick, so requests go out and replies come back within
        // one call.
        void Tick() { host.Poll(); guest.Poll(); lobby.Tick(); host.Poll(); guest.Poll(); }

        Tick();
        Tick();
        Assert.Equal(["Host", "Guest"], lobby.SeatNames);
        Assert.True(host.IsHost);
        Assert.False(guest.IsHost);

        // The guest is not ready yet, so this first start request must not take effect.
        host.StartGame();
        Tick();
        Assert.False(lobby.StartRequested);
        guest.SetReady(true);
        Tick();
        host.StartGame();
        Tick();
        Assert.True(lobby.StartRequested);

        // Start turns the lobby into a GameServer; the same clients carry on, and join order gives
        // player ids 0 and 1.
        var game = lobby.Start();
        Run(game, 2, host, guest);
        Assert.Equal(0, host.World!.PlayerId);
        Assert.Equal(1, guest.World!.PlayerId);
    }

    [Fact]
    public void A_player_is_not_sent_an_enemy_settler_outside_its_vision()
    {
        var (server, loopback) = Serve(new(320, 240, 2, 7));
        using var client = new GameClient(loopback.Connect(), "Ann");
        Run(server, 20, client);

        var enemies = Enumerable.Range(0, server.World.SettlerCount)
            .Where(id => server.World.GetSettler(id) is { Dead: false, Player: 1 }).ToList();
        // At least one enemy settler is out of player 0's sight; without one the filtering check
        // below would prove nothing.
        Assert.Contains(enemies, id => !server.Vision.IsVisible(0, server.World.GetSettler(id).Tile));
        // Every enemy settler the client knows of stands on a tile the server counts as visible to
        // player 0.
        Assert.All(enemies.Where(id => client.World!.Settlers.ContainsKey(id)),
            id => Assert.True(server.Vision.IsVisible(0, server.World.GetSettler(id).Tile)));
        // The player's own settlers are still sent.
        Assert.Contains(client.World!.Settlers.Values, s => s.Player == 0);
    }
}
