/*
 * Records 70 ticks of a match to a temporary replay file, then replays it with a fast-forward of
 * 1000 ticks that must stop at the replay's end. Fast-forwarding is refused once the server has
 * been started. A second test checks that a negative Speed holds the match at tick 0 until a
 * positive speed is set.
 */
using Settlings.Hosting;
using Settlings.Server;
using Settlings.Sim;
using Settlings.Sim.Replays;

namespace Settlings.Tests.Hosting;

public class SpeedTests
{
    [Fact]
    public void AFastForwardStopsWhereTheReplayEndsAndOnlyComesBeforeTheStart()
    {
        var path = Path.GetTempFileName();
        var scenario = Scenarios.Generate(new(96, 96, 1, 7));
        var recorder = ReplayRecorder.Create(path, scenario);
        // The same recorder is given to both the GameServer and the LocalServer.
        using (var recorded = new LocalServer(t => new GameServer(scenario, t, recorder: recorder), recorder: recorder))
            recorded.FastForward(70);

        using var replay = new LocalServer(t => new GameServer(new ReplayPlayer(Replay.Load(path)), t));
        var polls = 0;
        // Asks for far more ticks than were recorded and counts the poll callbacks.
        replay.FastForward(1000, () => polls++);
        File.Delete(path);

        // A poll before each tick, and one at the end.
        Assert.Equal((70, true, 71), (replay.Tick, replay.ReplayFinished, polls));
        replay.Start();
        // After Start, FastForward throws.
        Assert.Throws<InvalidOperationException>(() => replay.FastForward(1));
    }

    [Fact]
    public void ANegativeSpeedPausesTheMatchUntilASpeedIsSet()
    {
        using var local = new LocalServer(t => new GameServer(Scenarios.Generate(new(96, 96, 1, 7)), t));
        local.Speed = -2;
        local.Start();
        // 200 ms with a negative speed must leave the tick at 0.
        Thread.Sleep(200);
        Assert.Equal(0, local.Tick);

        local.Speed = 20;
        // Waits up to about five seconds for 28 ticks at speed 20.
        for (var i = 0; i < 500 && local.Tick < 28; i++) Thread.Sleep(10);
        Assert.True(local.Tick >= 28, $"tick {local.Tick}");
        Assert.Null(local.Fault);
    }
}
