using System.Diagnostics;

namespace Settlings.Server;

/// <summary>
/// Holds the simulation to its fourteen hertz against the clock rather than
/// `Thread.Sleep` between updates: sleeps wake up late by whatever the operating system
/// pleases, and skew always in the same direction.
/// </summary>
public static class ServerLoop
{
	/// <summary>How many ticks behind the loop may fall before it stops trying to catch up.</summary>
	public const int MaxCatchUpTicks = 5;

	public static void Run(
		GameServer server,
		CancellationToken cancellation,
		Action<TickStats>? report = null,
		TimeSpan? reportInterval = null)
	{
		// About 71.4 ms per tick.
		var interval = TimeSpan.FromSeconds(1.0 / 14);
		var clock = Stopwatch.StartNew();
		var due = clock.Elapsed;
		var reportDue = clock.Elapsed + (reportInterval ?? TimeSpan.FromSeconds(10));
		var stats = new TickStats();
		while (!cancellation.IsCancellationRequested)
		{
			var now = clock.Elapsed;
			if (now < due)
			{
				var idle = due - now;
				// Sleep to within about a millisecond of the deadline, then spin, so a late
				// wake-up costs at most the margin.
				if (idle > TimeSpan.FromMilliseconds(2))
					Thread.Sleep(idle - TimeSpan.FromMilliseconds(1));
				else
					Thread.SpinWait(100);
				continue;
			}

			// More than five ticks behind, about 357 ms, the backlog is dropped instead of run
			// back to back.
			if (now - due > interval * MaxCatchUpTicks)
			{
				// Some tick is running slower than real time can sustain: better to skip than
				// to spiral.
				stats.DroppedTicks += (int)((now - due) / interval);
				due = now;
			}

			var started = clock.Elapsed;
			server.Tick();
			stats.Record(clock.Elapsed - started);
			// Advanced from the due time, not from now, so small delays are made up and the
			// average rate holds.
			due += interval;

			if (report is not null && clock.Elapsed >= reportDue)
			{
				stats.Tick = server.World.Tick;
				stats.Sessions = server.SessionCount;
				stats.BytesSent = server.BytesSent;
				report(stats);
				stats = new TickStats();
				// Stepped from the previous deadline so reports don't drift with how late each
				// check ran.
				reportDue += reportInterval ?? TimeSpan.FromSeconds(10);
			}
		}
	}
}

/// <summary>What the operator gets back every so often: enough to tell whether there's headroom.</summary>
public sealed class TickStats
{
	public int Ticks { get; private set; }
	public int DroppedTicks { get; set; }
	public TimeSpan Total { get; private set; }
	public TimeSpan Max { get; private set; }
	public TimeSpan Average => Ticks == 0 ? TimeSpan.Zero : Total / Ticks;

	public int Tick { get; set; }
	public int Sessions { get; set; }
	public long BytesSent { get; set; }

	internal void Record(TimeSpan elapsed)
	{
		Ticks++;
		Total += elapsed;
		if (elapsed > Max)
			Max = elapsed;
	}
}
