/*
 * Keeps a byte copy of the log the host has admitted and feeds each received message to a
 * ShadowWorld, which is stepped on a background thread or, without one, through Pump. Receive
 * writes to the copy, queues the message and signals the wake event. Work drains that queue into
 * the world, steps it, and publishes tick and problem values through volatile fields that other
 * threads poll. TakeOver stops the thread, drains what is left, and returns the world.
 */
using System.Collections.Concurrent;
using System.Threading;
using Settlings.Client.Core;
using Settlings.Protocol;
using Settlings.Sim.Replays;

namespace Settlings.Hosting;

/// <summary>Copies the retained log in, and runs <see cref="ShadowWorld"/> on a thread of its own.</summary>
public sealed class ShadowRunner : IShadowSink, IDisposable
{
    readonly Thread? _thread;
    long _received;
    volatile string? _problem;
    readonly ConcurrentQueue<ShadowMessage> _incoming = new();
    readonly AutoResetEvent _wake = new(false);
    readonly CancellationTokenSource _stop = new();

    ShadowWorld _shadow = new();
    MemoryStream _copy = new(); // every byte the host has admitted, in order
    int _receivedTick = -1;
    volatile int _tick = -1;
    volatile int _knownTick = -1;
    volatile int _verifiedTick = -1;

    public const int MaxUnverifiedTicks = 28;

    public ShadowRunner(bool threaded = true)
    {
        if (!threaded) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "Settlings shadow", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    /// <summary>
    /// The world is handed out only while no thread is stepping it.
    /// </summary>
    public ShadowWorld Current => _thread is null || !_thread.IsAlive
        ? _shadow
        : throw new InvalidOperationException("The shadow is running on its own thread.");

    public int Tick { get { return _tick; } }
    public int KnownTick { get { return _knownTick; } }
    public int VerifiedTick { get { return _verifiedTick; } }
    public string? Problem { get { return _problem; } }

    /// <summary>
    /// With tick 100 and verified tick 72 this passes; verified 71 fails, being 29 behind.
    /// </summary>
    public bool UpToDate =>
        _problem is null && _tick >= 0 && _tick == _knownTick &&
        _verifiedTick >= 0 && _tick - _verifiedTick <= MaxUnverifiedTicks;

    public long ResumeFrom()
    {
        // After a problem the resume offset falls to zero, so the log is fetched again from the
        // start.
        if (_problem is not null) _received = 0;
        return _received;
    }

    public void Receive(ShadowMessage message)
    {
        // With a copy of 100 bytes, a message at offset 120 empties the copy and is not written,
        // yet _received still moves to its end.
        if (message.Offset == 0 || message.Offset != _copy.Length) { _copy = new(); _receivedTick = -1; }
        if (message.Offset == _copy.Length)
        {
            _copy.Write(message.Records);
            if (message.Tick >= 0) _receivedTick = message.Tick;
        }
        _received = message.Offset + message.Records.Length;

        _incoming.Enqueue(message);
        _wake.Set();
    }

    public long Received => _received;
    public int ReceivedTick => _receivedTick;

    public byte[] ReadReceived(long from, int max)
    {
        if (from < 0 || from >= _copy.Length) return [];
        // GetBuffer returns the whole backing array, so the span is clipped to the bytes written.
        return _copy.GetBuffer().AsSpan((int)from, (int)Math.Min(max, _copy.Length - from)).ToArray();
    }

    /// <summary>One turn of the same crank, for when there is no thread to run it.</summary>
    public void Pump()
    {
        if (_thread is not null) throw new InvalidOperationException("The shadow runs on its own thread.");
        Work(int.MaxValue);
    }

    /// <summary>Stops the shadow, drains what is already queued, and hands the world over. Called once; the runner is done after this.</summary>
    public ShadowWorld TakeOver()
    {
        Stop();
        // Runs on the caller's thread after Join, so nothing else steps the world.
        Work(int.MaxValue);
        return _shadow;
    }

    public void Dispose() { Stop(); _wake.Dispose(); }

    void Stop()
    {
        _stop.Cancel();
        // Wakes a waiting loop so it sees the cancellation and Join can return.
        _wake.Set();
        _thread?.Join();
    }

    void Run()
    {
        while (!_stop.IsCancellationRequested)
        {
            var more = Work(maxTicks: 64);
            // Sleeps until Receive or Stop sets the event, or at most 50 ms.
            if (!more) _wake.WaitOne(50);
        }
    }

    /// <summary>True if it stopped because of the cap rather than for lack of input.</summary>
    bool Work(int maxTicks)
    {
        while (_incoming.TryDequeue(out var message))
        {
            if (message.Offset == 0)
                if (_shadow.Length > 0 || _shadow.Broken) _shadow = new();
            _shadow.Append(message.Offset, message.Records, message.Tick);
        }

        var done = _shadow.StepAvailable(maxTicks);
        _tick = _shadow.Tick;
        _knownTick = _shadow.KnownTick;
        _verifiedTick = _shadow.VerifiedTick;
        _problem = _shadow.Problem ?? (_shadow.OtherBuild ? "The host runs another build." : null);
        // Reaching the cap means more may be waiting, so Run loops without sleeping.
        return done == maxTicks;
    }
}
