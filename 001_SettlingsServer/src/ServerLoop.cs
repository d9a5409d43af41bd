using System.Diagnostics;
using Settlings.Sim;

namespace Settlings.Server;

/// <summary>
/// Runs a <see cref="GameServer"/> at the fixed simulation rate, in real time, until cancelled.
/// <see cref="GameServer.Tick"/> is the whole server; this is the heartbeat that drives it, and
/// it tells you plainly whether the server keeps up.
/// </summary>
public static class ServerLoop
{
    /// <summary>How far behind the clock may fall before we stop trying to make up for it — long
    /// enough to survive a hitch, short enough that a stall does not turn into a tick burst that
    /// overruns the next frame as well.</summary>
    public const int MaxCatchUpTicks = 5;

    /// <param name="report">Called once per <paramref name="reportInterval"/> with the
    /// <see cref="TickStats"/> since the last call.</param>
    /// <param name="beforeTick">Runs before each tick, outside its timing: the host's own clients.</param>
    public static void Run(GameServer server, CancellationToken cancellation, Action<TickStats>? report = null, TimeSpan? reportInterval = null, Action? beforeTick = null)
    {
        // Fourteen ticks per second, about 71.4 ms each.
        var simulationTick = TimeSpan.FromSeconds(1.0 / Rules.TicksPerSecond);
        var interval = reportInterval ?? TimeSpan.FromSeconds(10);
        var clock = Stopwatch.StartNew();
        // The first tick is due at once.
        var due = clock.Elapsed;
        var reportAt = clock.Elapsed + interval;
        var stats = new TickStats();

        while (!cancellation.IsCancellationRequested)
        {
            var now = clock.Elapsed;
            if (now < due)
            {
                // Coarse sleep first; the remainder is the timer's own granularity, so spin it.
                var wait = due - now;
                // With a 5 ms wait, this sleeps 4 ms and then spins through the last stretch.
                // Waits of 2 ms or less only spin.
                if (wait > TimeSpan.FromMilliseconds(2)) Thread.Sleep(wait - TimeSpan.FromMilliseconds(1));
                else Thread.SpinWait(100);
                continue;
            }

            // Never owed more than a few ticks: after a stall, cancel the debt rather than
            // simulating through it at full speed and starving the rest of the host.
            if (now - due > simulationTick * MaxCatchUpTicks)
            {
                // Five ticks is about 357 ms. Falling 1 s behind drops 14 ticks, and the clock
                // restarts from now.
                stats.DroppedTicks += (int)((now - due) / simulationTick);
                due = now;
            }

            beforeTick?.Invoke();
            var started = clock.Elapsed;
            server.Tick();
            stats.Record(clock.Elapsed - started);
            // Advancing from the due time rather than from now keeps ticks from drifting. A small
            // lag is caught up with back-to-back ticks.
            due += simulationTick;

            if (report is not null && clock.Elapsed >= reportAt)
            {
                // Tick, Sessions and BytesSent are read at report time. The other figures cover
                // only this interval.
                stats.Tick = server.World.Tick;
                stats.Sessions = server.SessionCount;
                stats.BytesSent = server.BytesSent;
                report(stats);
                stats = new TickStats();
                // Stepping from the last report time keeps reports on schedule even when one runs
                // late.
                reportAt += interval;
            }
        }
    }
}

/// <summary>How the loop has been doing since it last reported.</summary>
public sealed class TickStats
{
    public int Tick { get; set; }
    public int Sessions { get; set; }
    public long BytesSent { get; set; }

    public int Ticks { get; private set; }
    public int DroppedTicks { get; set; }
    public TimeSpan Total { get; private set; }
    public TimeSpan Max { get; private set; }

    /// <summary>
    /// Zero when no tick ran in the interval.
    /// </summary>
    public TimeSpan Average => Ticks == 0 ? TimeSpan.Zero : Total / Ticks;

    internal void Record(TimeSpan elapsed)
    {
        Ticks++;
        Total += elapsed;
        if (elapsed > Max) Max = elapsed;
    }
}
