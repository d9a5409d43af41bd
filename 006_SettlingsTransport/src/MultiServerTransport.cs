namespace Settlings.Transport;

/// <summary>
/// Several server transports presented to the game as one. Each part's connections
/// get ids unique across all parts, and sends, disconnects and backlog queries are
/// routed back to the part that owns the connection.
/// </summary>
public sealed class MultiServerTransport : IServerTransport
{
    private readonly IServerTransport[] _parts;
    private readonly Part[] _adapters;
    private readonly Dictionary<(int Part, int Local), int> _toGlobal = [];
    private readonly Dictionary<int, (int Part, int Local)> _toLocal = [];
    /// <summary>
    /// Global ids start at 1 and are never reused, even after a connection closes.
    /// </summary>
    private int _nextConnection = 1;

    public MultiServerTransport(params IServerTransport[] parts)
    {
        _parts = parts;
        // Adapter i maps connections of _parts[i] only.
        _adapters = parts.Select((_, i) => new Part(this, i)).ToArray();
    }

    // Each part polls through its own adapter, which maps its connections to global
    // ones; the handler is set only for the duration of that part's poll.
    public void Poll(IServerTransportHandler handler)
    {
        for (var i = 0; i < _parts.Length; i++)
        {
            // A part must call back only from inside its own Poll, since Handler is null at any
            // other time.
            _adapters[i].Handler = handler;
            try { _parts[i].Poll(_adapters[i]); }
            finally { _adapters[i].Handler = null; }
        }
    }

    public void Send(int connection, ReadOnlySpan<byte> message)
    {
        if (_toLocal.TryGetValue(connection, out var at))
        {
            _parts[at.Part].Send(at.Local, message);
        }
    }

    public void Disconnect(int connection)
    {
        if (_toLocal.TryGetValue(connection, out var at))
        {
            _parts[at.Part].Disconnect(at.Local);
        }
    }

    public int Backlog(int connection)
        => _toLocal.TryGetValue(connection, out var at) ? _parts[at.Part].Backlog(at.Local) : 0;

    public void Dispose()
    {
        foreach (var part in _parts)
        {
            part.Dispose();
        }
    }

    private sealed class Part(MultiServerTransport owner, int index) : IServerTransportHandler
    {
        public IServerTransportHandler? Handler { get; set; }

        public void OnConnected(int connection)
        {
            var global = owner._nextConnection++;
            // Both maps are filled before the handler runs, so it can send on the new id at once.
            owner._toGlobal[(index, connection)] = global;
            owner._toLocal[global] = (index, connection);
            Handler!.OnConnected(global);
        }

        public void OnDisconnected(int connection)
        {
            // A Down for an unknown or already-closed connection is dropped, so the game sees at
            // most one per connection.
            if (owner._toGlobal.Remove((index, connection), out var global))
            {
                // Removed before the handler runs, so calls it makes for this id are dropped.
                owner._toLocal.Remove(global);
                Handler!.OnDisconnected(global);
            }
        }

        public void OnMessage(int connection, ReadOnlySpan<byte> message)
        {
            // Messages on connections the game never saw come up are dropped.
            if (owner._toGlobal.TryGetValue((index, connection), out var global))
            {
                Handler!.OnMessage(global, message);
            }
        }
    }
}
