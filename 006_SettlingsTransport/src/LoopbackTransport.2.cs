namespace Settlings.Transport;

/// <summary>
/// In-process transport: both ends in one process, events delivered from <c>Poll</c> on the polling thread.
/// Every message is copied when sent, so the sender may reuse its buffer.
/// <para>
/// Delivery is FIFO: events reach the other side in the order they were sent, all of them at the next poll.
/// </para>
/// </summary>
public sealed class LoopbackServer : IServerTransport, IDisposable
{
    /// <summary>
    /// Events from clients wait here. _draining lets handlers run outside the lock, and events they
    /// cause go to the next poll.
    /// </summary>
    private readonly Queue<(int Connection, Signal Signal, byte[]? Data)> _inbound = new();
    private readonly List<(int Connection, Signal Signal, byte[]? Data)> _draining = [];
    private readonly Dictionary<int, LoopbackClient> _clients = [];
    private int _nextConnection = 1;

    /// <summary>
    /// Every client locks this same object, so one lock guards the server and all its clients.
    /// </summary>
    internal object Gate { get; } = new();

    /// <summary>
    /// Number of server polls after which a client whose link was lost (see
    /// <see cref="LoopbackClient.SimulateNetworkLoss"/>) is given up and reported as disconnected.
    /// </summary>
    public int LostConnectionTimeoutPolls { get; init; } = 140;

    public LoopbackClient Connect()
    {
        lock (Gate)
        {
            // Connection numbers start at 1 and are never reused.
            int connection = _nextConnection++;
            LoopbackClient client = new LoopbackClient(this, connection);

            _clients[connection] = client;

            // Both ends see Connected only at their next poll.
            _inbound.Enqueue((connection, Signal.Connected, null));

            client.Deliver(Signal.Connected, null);

            return client;
        }
    }

    public void Poll(IServerTransportHandler handler)
    {
        lock (Gate)
        {
            // ToList because DisconnectLocked removes entries while this loop runs.
            foreach ((int connection, LoopbackClient client) in _clients.ToList())
            {
                // With a timeout of 3, the third server poll after the loss removes the client;
                // Deliver ignores lost clients, so it gets no second Disconnected.
                if (client.Lost && ++client.PollsSinceLost >= LostConnectionTimeoutPolls)
                {
                    DisconnectLocked(connection);
                }
            }

            // Draining one packet per Poll would stretch a single tick's staggered packets across several
            // application ticks, so the far side would see an earlier tick only after polling into the next.
            _draining.Clear();
            while (_inbound.TryDequeue(out (int Connection, Signal Signal, byte[]? Data) item))
            {
                _draining.Add(item);
            }
        }

        foreach ((int connection, Signal signal, byte[]? data) in _draining)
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
                    // Only Message entries carry data, so it isn't null here.
                    handler.OnMessage(connection, data!);
                    break;
            }
        }

        _draining.Clear();
    }

    public void Send(int connection, ReadOnlySpan<byte> message)
    {
        // Copied before locking so the caller may reuse its buffer as soon as this returns.
        byte[] copy = message.ToArray();
        lock (Gate)
        {
            if (_clients.TryGetValue(connection, out LoopbackClient? client))
            {
                client.Deliver(Signal.Message, copy);
            }
        }
    }

    public int Backlog(int connection)
    {
        lock (Gate)
        {
            // Includes queued Connected and Disconnected signals, not just messages.
            return _clients.TryGetValue(connection, out LoopbackClient? client) ? client.Pending : 0;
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
            foreach (int connection in _clients.Keys.ToList())
            {
                DisconnectLocked(connection);
            }
        }
    }

    private void DisconnectLocked(int connection)
    {
        // Already removed: returning here prevents a duplicate Disconnected.
        if (!_clients.Remove(connection, out LoopbackClient? client))
        {
            return;
        }

        // Deliver clears the client's connected flag at once, so IsConnected is false before the
        // client polls.
        client.Deliver(Signal.Disconnected, null);
        _inbound.Enqueue((connection, Signal.Disconnected, null));
    }

    internal void FromClient(int connection, Signal signal, byte[]? data)
    {
        // Traffic from a removed connection is dropped.
        if (!_clients.ContainsKey(connection))
        {
            return;
        }

        if (signal == Signal.Disconnected)
        {
            // Removed immediately so later server sends are ignored and no second Disconnected is
            // raised.
            _clients.Remove(connection);
        }

        _inbound.Enqueue((connection, signal, data));
    }

    internal enum Signal
    {
        Connected,
        Disconnected,
        Message
    }
}

/// <summary>One client's view of a <see cref="LoopbackServer"/>.</summary>
public sealed class LoopbackClient : IClientTransport, IDisposable
{
    private readonly object _gate;
    private readonly Queue<(LoopbackServer.Signal Signal, byte[]? Data)> _inbound = new();
    private readonly List<(LoopbackServer.Signal Signal, byte[]? Data)> _draining = [];
    private bool _connected = true;

    private bool _lost;

    internal LoopbackClient(LoopbackServer server, int connection)
    {
        _server = server;
        Connection = connection;
        // Borrows the server's lock so client and server state change under one lock.
        _gate = server.Gate;
    }

    private readonly LoopbackServer _server;

    public bool IsConnected
    {
        get
        {
            lock (_gate)
            {
                return _connected;
            }
        }
    }

    public int Connection { get; }

    public void Poll(IClientTransportHandler handler)
    {
        lock (_gate)
        {
            _draining.Clear();
            while (_inbound.TryDequeue(out (LoopbackServer.Signal, byte[]?) item))
            {
                _draining.Add(item);
            }
        }

        foreach ((LoopbackServer.Signal signal, byte[]? data) in _draining)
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
        byte[] copy = message.ToArray();
        lock (_gate)
        {
            // A lost client sends nothing, not even what it was asked to send.
            if (_connected && !_lost)
            {
                _server.FromClient(Connection, LoopbackServer.Signal.Message, copy);
            }
        }
    }

    public void Disconnect()
    {
        lock (_gate)
        {
            // After a simulated loss this does nothing; the server still waits for its timeout.
            if (!_connected || _lost)
            {
                return;
            }

            _connected = false;
            _server.FromClient(Connection, LoopbackServer.Signal.Disconnected, null);

            // The client learns of its own disconnect through Poll, like any other event.
            _inbound.Enqueue((LoopbackServer.Signal.Disconnected, null));
        }
    }

    /// <summary>
    /// A lost client disposed here still leaves the server to time it out.
    /// </summary>
    public void Dispose() => Disconnect();

    /// <summary>
    /// Drops queued inbound traffic and goes silent in both directions, without a goodbye ever being sent to the
    /// server — the way a real link disappears when its adapter does.
    /// <para>
    /// This client sees the disconnect at its next <see cref="Poll"/>. The server is told nothing; it gives the
    /// connection up only after <see cref="LoopbackServer.LostConnectionTimeoutPolls"/> of its own polls.
    /// </para>
    /// </summary>
    public void SimulateNetworkLoss()
    {
        lock (_gate)
        {
            if (_lost)
            {
                return;
            }

            // _lost is never reset; this instance cannot come back.
            _lost = true;
            _connected = false;
            // Undelivered messages are discarded, so Disconnected is the only event left to see.
            _inbound.Clear();
            _inbound.Enqueue((LoopbackServer.Signal.Disconnected, null));
        }
    }

    /// <summary>Whether the link is known dead, as <see cref="SimulateNetworkLoss"/> left it.</summary>
    internal bool Lost => _lost;

    /// <summary>Anything still waiting for <see cref="Poll"/> to deliver it.</summary>
    internal int Pending => _inbound.Count;

    /// <summary>Server polls since the link was lost.</summary>
    internal int PollsSinceLost { get; set; }

    internal void Deliver(LoopbackServer.Signal signal, byte[]? data)
    {
        // Nothing reaches a client whose link is gone.
        if (_lost)
        {
            return;
        }

        if (signal == LoopbackServer.Signal.Disconnected)
        {
            // Marked here rather than at Poll so IsConnected turns false right away.
            _connected = false;
        }

        _inbound.Enqueue((signal, data));
    }
}
