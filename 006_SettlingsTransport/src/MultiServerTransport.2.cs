/*
 * Presents several server transports as one by polling each in order and renumbering their
 * connection ids. During Poll, each part reports through its own Part adapter, which gives every
 * new connection the next global id and records it in two maps; Send, Disconnect and Backlog use
 * those maps to route a global id back to its part and local id. Unknown ids are ignored, and
 * Backlog reports 0 for them.
 */
namespace Settlings.Transport;

/// <summary>
/// Serves several server transports as one: every part is polled in turn, and
/// each part's connection ids are handed on under ids that are unique across
/// all of them.
/// </summary>
public sealed class MultiServerTransport : IServerTransport
{
    private readonly IServerTransport[] _parts;

    public MultiServerTransport(params IServerTransport[] parts)
    {
        _parts = parts;
        // Adapter i pairs with _parts[i], so every event it forwards is tagged with part index i.
        _adapters = parts.Select((_, i) => new Part(this, i)).ToArray();
    }

    private readonly Part[] _adapters;
    private readonly Dictionary<(int Part, int Local), int> _toGlobal = [];
    private readonly Dictionary<int, (int Part, int Local)> _toLocal = [];
    private int _nextConnection = 1;

    public void Poll(IServerTransportHandler handler)
    {
        for (var index = 0; index < _parts.Length; index++)
        {
            // The outer handler is attached only while this part is polling, and the finally
            // clears it even if Poll throws.
            _adapters[index].Handler = handler;
            try { _parts[index].Poll(_adapters[index]); }
            finally { _adapters[index].Handler = null; }
        }
    }

    public void Send(int connection, ReadOnlySpan<byte> message)
    {
        if (_toLocal.TryGetValue(connection, out var route))
            _parts[route.Part].Send(route.Local, message);
    }

    public void Disconnect(int connection)
    {
        if (_toLocal.TryGetValue(connection, out var route))
            _parts[route.Part].Disconnect(route.Local);
    }

    public int Backlog(int connection) =>
        _toLocal.TryGetValue(connection, out var route) ? _parts[route.Part].Backlog(route.Local) : 0;

    public void Dispose()
    {
        foreach (var part in _parts) part.Dispose();
    }

    /// <summary>Forwards one part's events under their global ids.</summary>
    private sealed class Part(MultiServerTransport owner, int index) : IServerTransportHandler
    {
        public IServerTransportHandler? Handler { get; set; }

        public void OnConnected(int connection)
        {
            // Ids come from one shared counter, so equal local ids stay apart: part 0's connection
            // 1 becomes 1, then part 1's connection 1 becomes 2.
            var global = owner._nextConnection++;
            owner._toGlobal[(index, connection)] = global;
            owner._toLocal[global] = (index, connection);
            Handler!.OnConnected(global);
        }

        public void OnDisconnected(int connection)
        {
            // Removing the pair first means a Down for an unknown or already closed connection is
            // not reported, and a repeated Down is reported only once.
            if (!owner._toGlobal.Remove((index, connection), out var global)) return;
            owner._toLocal.Remove(global);
            Handler!.OnDisconnected(global);
        }

        public void OnMessage(int connection, ReadOnlySpan<byte> message)
        {
            // Messages on connections with no recorded mapping are dropped.
            if (owner._toGlobal.TryGetValue((index, connection), out var global))
                Handler!.OnMessage(global, message);
        }
    }
}
