using System.Security.Cryptography;
using Settlings.Protocol;
using Settlings.Sim;
using Settlings.Sim.Replays;

namespace Settlings.Server;

/// <summary>
/// A match's own recording, kept in memory by one <see cref="ReplayRecorder"/> so that its bytes
/// can be read back as a feed while the match goes on.
/// </summary>
/// <remarks>
/// The recording is written with a checkpoint interval of <see cref="CheckpointInterval"/> ticks.
/// <see cref="Recorder"/> is that recording while the match is live.
/// </remarks>
public sealed class ShadowFeed : IDisposable
{
    /// <summary>
    /// At the loop's 14 ticks per second, this is one checkpoint per simulated second.
    /// </summary>
    public const int CheckpointInterval = 14;

    private readonly MemoryStream _stream;

    private ShadowFeed(MemoryStream stream, ReplayRecorder recorder)
    {
        _stream = stream;
        Recorder = recorder;
    }

    /// <summary>The record of a match that starts now from <paramref name="scenario"/>.</summary>
    public static ShadowFeed Start(Scenario scenario)
    {
        var stream = new MemoryStream();
        // With leaveOpen false, the recorder owns the stream and closes it when disposed.
        return new ShadowFeed(stream, new ReplayRecorder(stream, scenario.Spec, scenario.World, CheckpointInterval, leaveOpen: false));
    }

    /// <summary>The record of a match carried on from the recording a shadow world has been
    /// keeping; the recorder goes on appending to it.</summary>
    public static ShadowFeed Continue(ShadowWorld shadow)
    {
        var stream = shadow.Recording;
        return new ShadowFeed(stream, ReplayRecorder.Continue(stream, CheckpointInterval));
    }

    /// <summary>The recorder writing this match. Disposing the feed disposes it.</summary>
    public ReplayRecorder Recorder { get; }

    public long Length => _stream.Length;

    /// <summary>
    /// GetBuffer exposes the whole backing array, spare capacity included, so the range must lie
    /// within 0..Length. A write that grows the stream replaces the array, and spans taken earlier
    /// will not see it.
    /// </summary>
    public ReadOnlySpan<byte> Bytes(long from, long to) => _stream.GetBuffer().AsSpan((int)from, (int)(to - from));

    public void Dispose() => Recorder.Dispose();
}
