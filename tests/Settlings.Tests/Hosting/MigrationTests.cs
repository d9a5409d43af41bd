using System.Net;
using Settlings.Hosting;
using Settlings.Shared.Game;
using Settlings.Transport;

namespace Settlings.Tests.Hosting;

public class MigrationTests
{
    /// <summary>
    /// Two players: the one left is stranded until it carries on as host. Three: the two left elect one, or, when
    /// the last roster the host sent still called them both unfit, both are stranded and one carries on.
    /// </summary>
    [Theory]
    [InlineData(2, false)]
    [InlineData(3, false)]
    [InlineData(3, true)]
    public void TheFollowersShadowsKeepUpAndOneCarriesTheMatchOnWhenTheHostLeaves(int players, bool staleRoster)
    {
        // As the client hosts a lobby that can outlive its host, and joins one by address; only the waits are shorter.
        var options = new MigrationOptions { LostAfterMs = 500, OfferAfterMs = 500 };
        var meshes = Enumerable.Range(0, players).Select(_ => new MeshNode(0)).ToList();
        var round = LocalServer.Lobby(new GameSettings(96, 96, 7, MatchRules.Free, [.. Enumerable.Repeat(Slot.Open, players)]),
            transports: [meshes[0].Host], shadows: true);
        long? hostClock = null;     // once set, the host sends no more rosters
        var host = new Migration(meshes[0], "Host", options, () => hostClock ?? Environment.TickCount64);
        var guests = meshes.Skip(1).Select((mesh, i) => new Migration(mesh, $"Guest {i + 1}", options)).ToList();
        host.Host(round, []);
        round.Start();
        foreach (var guest in guests) guest.Join(new IPEndPoint(IPAddress.Loopback, meshes[0].LocalPort));
        bool Until(Func<bool> done)
        {
            for (var i = 0; i < 1000 && !done(); i++)
            {
                Thread.Sleep(10);
                if (host.Server is not null) host.Update();
                guests.ForEach(g => g.Update());
            }
            return done();
        }
        string States() => string.Join(", ", guests.Select(g => $"{g.State} at epoch {g.Epoch}"));

        try
        {
            Assert.True(Until(() => guests.All(g => g.Client.Lobby?.YourSlot > 0)), "a guest has no seat");
            guests.ForEach(g => g.Client.SetReady(true));
            Assert.True(Until(() => host.Client.Lobby?.Seats.Skip(1).All(s => s.Ready) == true));
            host.Client.StartGame();
            if (staleRoster) hostClock = Environment.TickCount64;
            round.Speed = 10;
            Assert.True(Until(() => guests.All(g => g.Shadow.VerifiedTick >= 28)),
                string.Join(", ", guests.Select(g => $"shadow verified to {g.Shadow.VerifiedTick}: {g.Shadow.Problem}")));

            // The host pauses, the shadows catch up with it (and the rosters say so), and the host goes away.
            round.Speed = 0;
            var hostWorld = round.Server.World;
            var quiet = 0;
            Assert.True(Until(() => guests.All(g => g.Shadow.UpToDate && g.Shadow.Tick == hostWorld.Tick) && ++quiet > 20));
            host.Dispose();
            meshes[0].Dispose();

            if (players == 2 || staleRoster)
            {
                Assert.True(Until(() => guests.All(g => g.State == MigrationState.Stranded) && guests[0].CanContinueAsHost), States());
                guests[0].ContinueAsHost();
            }
            Assert.True(Until(() => guests.All(g => g.Epoch == 1 && g.State is MigrationState.Hosting or MigrationState.Following)), States());
            var elected = Assert.Single(guests, g => g.Server is not null);
            Assert.All(guests, g => Assert.Equal(elected.HostName, g.HostName));
            var server = elected.Server!;
            server.Speed = 0;
            var world = server.Server.World;
            // Paused: its last tick is published and no other has begun since the look before.
            var seen = -1;
            Assert.True(Until(() => server.Tick == world.Tick && seen == (seen = world.Tick)), "the match did not pause");
            Assert.True(world.Tick >= hostWorld.Tick, $"the match went back from {hostWorld.Tick} to {world.Tick}");

            // Nobody gave an order, so the host's world stepped alone reaches the same state.
            while (hostWorld.Tick < world.Tick) hostWorld.Step();
            Assert.Equal(hostWorld.ComputeStateHash(), world.ComputeStateHash());

            server.Speed = 10;
            var at = world.Tick;
            Assert.True(Until(() => guests.All(g => g.Client.World?.Tick > at + 14)),
                "the match stopped at " + string.Join(", ", guests.Select(g => g.Client.World?.Tick)));
            Assert.Null(server.Fault);
        }
        finally
        {
            if (host.Server is not null) host.Dispose();
            guests.ForEach(g => g.Dispose());
            meshes.ForEach(m => m.Dispose());
        }
    }
}
