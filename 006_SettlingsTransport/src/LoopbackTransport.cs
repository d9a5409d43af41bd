using System;
using System.Collections.Generic;
using System.Linq;

namespace Settlings.Transport;

/// <summary>
/// A pair of queues in one allocated object. This is what a single machine hosting its own game runs over,
/// which means that case gets tested exactly as the others do.
/// </summary>
/// <remarks>
/// Both objects are driven from whichever thread calls <c>Poll</c>.
/// </remarks>
public sealed class LoopbackServer : IServerTransport, IDisposable
{
    /// <summary>How many consecutive server polls without hearing from a client before it's dropped, with no goodbye from them needed.</summary>
    public int LostConnectionTimeoutPolls { get; init; } = 140;

    private readonly Queue<(int, Signal, byte[]?)> _inbound = [];

    /// <summary>Scratch copy of <c>_inbound</c>, drained under the gate and dispatched outside it.</summary>
    private readonly List<(int, Signal, byte[]?)> _draining = [];

    /// <summary>Keyed by the id this end was handed, so a stray line can't disconnect the wrong player.</summary>
    private readonly Dictionary<int, LoopbackClient> _clients = [];

    private int _nextConnection = 1;
    internal object Gate { get; } = new();

    public LoopbackClient Connect()
    {
        lock (Gate)
        {
            // Ids start at 1 and are never reused, so a stale id can't reach a later client.
            var id = _nextConnection++;
            var client = new LoopbackClient(this, id);
            _clients[id] = client;

            // Both ends are told at once; each handler sees it on its own next Poll.
            _inbound.Enqueue((id, Signal.Connected, null));
            client.Deliver(Signal.Connected, null);
            return client;
        }
    }

    public void Poll(IServerTransportHandler handler)
    {
        lock (Gate)
        {
            // ToList because DisconnectLocked removes from _clients during the loop.
            foreach (var (connection, client) in _clients.ToList())
            {
                if (!client.Lost) continue;

                // The count rises only while the client is lost and is never reset. With 140, the
                // client is dropped on the 140th server poll after the loss, and its Disconnected
                // is dispatched in that same poll because the queue is drained afterwards.
                if (++client.PollsSinceLost >= LostConnectionTimeoutPolls)
                    DisconnectLocked(connection);
            }

            _draining.Clear();
            while (_inbound.TryDequeue(out var item)) _draining.Add(item);
        }

        // Dispatch runs outside the lock so other threads aren't held up by handlers; anything a
        // handler enqueues lands in _inbound and is seen on the next Poll.
        foreach (var (connection, signal, data) in _draining)
        {
            switch (signal)
            {
                case Signal.Connected:
                    handler.OnConnected(connection);
                    break;
                case Signal.Disconnected:
                    handler.OnDisconnected(connection);
                    break;
                case Signal.Message:
                    // Message entries always carry the copy made in Send, so data is never null
                    // here.
                    handler.OnMessage(connection, data!);
                    break;
            }
        }
        _draining.Clear();
    }

    public void Send(int connection, ReadOnlySpan<byte> message)
    {
        // Copied before taking the lock, so the caller may reuse its buffer once Send returns.
        var copy = message.ToArray();
        lock (Gate)
        {
            if (_clients.TryGetValue(connection, out var client))
            {
                client.Deliver(Signal.Message, copy);
            }
        }
    }

    public int Backlog(int connection)
    {
        lock (Gate)
        {
            // Items the client has not polled yet.
            return _clients.TryGetValue(connection, out var client) ? client.Pending : 0;
        }
    }

    public void Disconnect(int connection)
    {
        lock (Gate)
        {
            DisconnectLocked(connection);
        }
    }

    public void Dispose()
    {
        lock (Gate)
        {
            foreach (var connection in _clients.Keys.ToList())
            {
                DisconnectLocked(connection);
            }
        }
    }

    /// <remarks>
    /// Called with the lock held. Idempotent, so it can serve three callers that don't otherwise talk
    /// to each other.
    /// </remarks>
    private void DisconnectLocked(int connection)
    {
        // Removing first makes a second call a no-op, so Disconnect, Dispose and the lost timeout
        // can overlap without double notifications.
        if (!_clients.Remove(connection, out var client)) return;
        client.Deliver(Signal.Disconnected, null);
        _inbound.Enqueue((connection, Signal.Disconnected, null));
    }

    internal enum Signal { Connected, Disconnected, Message }

    internal void FromClient(int connection, Signal signal, byte[]? data)
    {
        // Ignores connections the server already dropped, so a late goodbye from the client
        // doesn't produce a second Disconnected.
        if (!_clients.ContainsKey(connection)) return;
        // Removing here turns a later server-side Disconnect into a no-op.
        if (signal == Signal.Disconnected) _clients.Remove(connection);
        _inbound.Enqueue((connection, signal, data));
    }
}

/// <summary>See <see cref="LoopbackServer"/>.</summary>
public sealed class LoopbackClient : IClientTransport, IDisposable
{
    private readonly LoopbackServer _server;
    private readonly int _connection;
    /// <summary>
    /// True from construction because Connect registers the client synchronously; OnConnected still
    /// arrives only on the first Poll.
    /// </summary>
    private bool _connected = true;
    private bool _lost;
    private readonly Queue<(LoopbackServer.Signal, byte[]?)> _inbound = [];

    /// <summary>Scratch copy of <c>_inbound</c>, drained under the gate and dispatched outside it.</summary>
    private readonly List<(LoopbackServer.Signal, byte[]?)> _draining = [];

    internal LoopbackClient(LoopbackServer server, int connection)
    {
        _server = server;
        _connection = connection;
    }

    public bool IsConnected
    {
        get
        {
            // Locked because the server side flips _connected through Deliver, possibly from
            // another thread.
            lock (_server.Gate) return _connected;
        }
    }

    public int Connection => _connection;

    public void Poll(IClientTransportHandler handler)
    {
        lock (_server.Gate)
        {
            _draining.Clear();
            while (_inbound.TryDequeue(out var item)) _draining.Add(item);
        }

        foreach (var (signal, data) in _draining)
        {
            switch (signal)
            {
                case LoopbackServer.Signal.Connected:
                    handler.OnConnected();
                    break;
                case LoopbackServer.Signal.Disconnected:
                    handler.OnDisconnected();
                    break;
                case LoopbackServer.Signal.Message:
                    handler.OnMessage(data!);
                    break;
            }
        }
        _draining.Clear();
    }

    public void Send(ReadOnlySpan<byte> message)
    {
        var copy = message.ToArray();
        lock (_server.Gate)
        {
            // A lost client sends nothing, so the server hears nothing and its timeout keeps
            // running.
            if (_connected && !_lost)
                _server.FromClient(_connection, LoopbackServer.Signal.Message, copy);
        }
    }

    public void Disconnect()
    {
        lock (_server.Gate)
        {
            // A lost client stays silent; the server learns of the loss only through the timeout.
            if (!_connected || _lost) return;
            _connected = false;
            _server.FromClient(_connection, LoopbackServer.Signal.Disconnected, null);
            // The client's own handler gets a Disconnected on its next Poll too.
            _inbound.Enqueue((LoopbackServer.Signal.Disconnected, null));
        }
    }

    public void Dispose() => Disconnect();

    /// <summary>
    /// Yanks the line without telling the server. Outbound sends fall silent, and the server drops
    /// <c>LostConnectionTimeoutPolls</c> polls later unless something turns up first, which is what
    /// reconnection is for.
    /// </summary>
    public void SimulateNetworkLoss()
    {
        lock (_server.Gate)
        {
            if (_lost) return;
            _lost = true;
            _connected = false;
            // Messages not yet polled are discarded, leaving the Disconnected as the only thing to
            // dispatch.
            _inbound.Clear();
            _inbound.Enqueue((LoopbackServer.Signal.Disconnected, null));
        }
    }

    /// <summary>
    /// No lock of its own; callers hold the gate.
    /// </summary>
    internal int Pending => _inbound.Count;
    internal bool Lost => _lost;
    internal int PollsSinceLost { get; set; }

    /// <summary>Called with the gate held.</summary>
    internal void Deliver(LoopbackServer.Signal signal, byte[]? data)
    {
        // A lost client ignores everything, including the Disconnected the timeout sends, so its
        // handler sees exactly one.
        if (_lost) return;
        if (signal == LoopbackServer.Signal.Disconnected) _connected = false;
        _inbound.Enqueue((signal, data));
    }
}
