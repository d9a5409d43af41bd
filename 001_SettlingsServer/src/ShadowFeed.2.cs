using Settlings.Sim;
using Settlings.Sim.Replays;

namespace Settlings.Server;

/// <summary>
/// The same replay stream a game writes as it goes, offered to someone who shows up as a shadow
/// instead: from the beginning when the game starts (<see cref="Start"/>), or carried on from a
/// shadow's existing recording (<see cref="Continue"/>).
/// </summary>
public sealed class ShadowFeed : IDisposable
{
	/// <summary>
	/// At 14 ticks a second, one checkpoint per second of play.
	/// </summary>
	public const int CheckpointInterval = 14;

	private readonly MemoryStream _stream;

	private ShadowFeed(MemoryStream stream, ReplayRecorder recorder)
	{
		_stream = stream;
		Recorder = recorder;
	}

	public static ShadowFeed Start(Scenario scenario)
	{
		var stream = new MemoryStream();
		return new ShadowFeed(stream, new ReplayRecorder(stream, scenario.Spec, scenario.World, CheckpointInterval, false));
	}

	/// <summary>Carries on writing the recording <paramref name="shadow"/> already holds.</summary>
	public static ShadowFeed Continue(ShadowWorld shadow)
	{
		var stream = shadow.Recording;
		return new ShadowFeed(stream, ReplayRecorder.Continue(stream, CheckpointInterval));
	}

	public ReplayRecorder Recorder { get; }
	public long Length => _stream.Length;
	/// <summary>
	/// GetBuffer exposes the whole backing array, so only bytes below Length are meaningful;
	/// offsets must fit in an int.
	/// </summary>
	public ReadOnlySpan<byte> Bytes(long from, long to) => _stream.GetBuffer().AsSpan((int)from, (int)(to - from));

	/// <summary>
	/// Only the recorder is disposed; the stream stays readable through Bytes.
	/// </summary>
	public void Dispose() => Recorder.Dispose();
}
