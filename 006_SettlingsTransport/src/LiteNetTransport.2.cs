using LiteNetLib;
using LiteNetLib.Utils;

namespace Settlings.Transport;

/// <summary>Tuning shared by both LiteNet endpoints.</summary>
public sealed record LiteNetOptions
{
    /// <summary>The handshake secret; a client offering any other key is turned away at the door.</summary>
    public string ConnectionKey { get; init; } = "settlings";

    /// <summary>
    /// Checked only against peers already connected when a request arrives; requests beyond the
    /// limit are rejected.
    /// </summary>
    public int MaxConnections { get; init; } = 16;

    /// <summary>Silence after which LiteNet gives a peer up as lost.</summary>
    public int DisconnectTimeoutMs { get; init; } = 10_000;

    /// <summary>Lower bound of the simulated latency; simulation is on only while <see cref="SimulatedMaxLatencyMs"/> is above 0.</summary>
    public int SimulatedMinLatencyMs { get; init; }

    /// <summary>
    /// Any value above 0 turns latency simulation on, with SimulatedMinLatencyMs as the lower
    /// bound.
    /// </summary>
    public int SimulatedMaxLatencyMs { get; init; }

    /// <summary>Percentage of packets thrown away before the other side sees them.</summary>
    public int SimulatedPacketLossPercent { get; init; }

    internal void Apply(NetManager manager)
    {
        manager.DisconnectTimeout = DisconnectTimeoutMs;
        // With AutoRecycle, LiteNet recycles each reader after its receive event returns, so a
        // handler that keeps message bytes must copy them.
        manager.AutoRecycle = true;

        if (SimulatedMaxLatencyMs > 0)
        {
            manager.SimulateLatency = true;
            manager.SimulationMinLatency = SimulatedMinLatencyMs;
            manager.SimulationMaxLatency = SimulatedMaxLatencyMs;
        }

        if (SimulatedPacketLossPercent > 0)
        {
            manager.SimulatePacketLoss = true;
            // LiteNet reads this chance as a percentage, so 0 to 100 covers nothing dropped to
            // everything dropped.
            manager.SimulationPacketLossChance = SimulatedPacketLossPercent;
        }
    }
}

/// <summary>
/// Server end of the LiteNet transport. Messages go out reliable and ordered; only what arrives on channel 0 is
/// passed on to the handler.
/// </summary>
public sealed class LiteNetServer : IServerTransport, IDisposable
{
    private readonly NetManager _manager;
    private readonly EventBasedNetListener _listener = new EventBasedNetListener();
    private readonly Dictionary<int, NetPeer> _peers = [];
    private IServerTransportHandler? _handler;

    /// <summary>Binds the socket immediately so an unavailable port fails here rather than on the first poll.</summary>
    public LiteNetServer(int port, LiteNetOptions? options = null)
    {
        options ??= new LiteNetOptions();
        // Sends go out on channel 0, which is the only channel passed to the handler; anything
        // arriving on channel 1 is dropped.
        _manager = new NetManager(_listener) { ChannelsCount = 2 };
        options.Apply(_manager);

        _listener.ConnectionRequestEvent += request =>
        {
            if (_manager.ConnectedPeersCount < options.MaxConnections)
            {
                // A wrong key rejects here; the result can be ignored because peers are registered
                // in PeerConnectedEvent.
                _ = request.AcceptIfKey(options.ConnectionKey);
            }
            else
            {
                request.Reject();
            }
        };

        _listener.PeerConnectedEvent += peer =>
        {
            // The peer Id is the connection number every other member of this class takes.
            _peers[peer.Id] = peer;
            _handler?.OnConnected(peer.Id);
        };

        _listener.PeerDisconnectedEvent += (peer, _) =>
        {
            // The Remove guard makes sure OnDisconnected is reported only for a peer whose
            // OnConnected was reported.
            if (_peers.Remove(peer.Id))
            {
                _handler?.OnDisconnected(peer.Id);
            }
        };

        _listener.NetworkReceiveEvent += (peer, reader, channel, _) =>
        {
            if (channel == 0)
            {
                // The span is valid only for the duration of this callback.
                _handler?.OnMessage(peer.Id, reader.GetRemainingBytesSpan());
            }
        };

        if (!_manager.Start(port))
        {
            throw new InvalidOperationException($"Couldn't listen on UDP port {port}.");
        }
    }

    public int LocalPort => _manager.LocalPort;

    public void Poll(IServerTransportHandler handler)
    {
        // LiteNet raises these events inside PollEvents, so the handler is needed only there;
        // clearing it in finally keeps a throwing handler from being held.
        _handler = handler;
        try
        {
            _manager.PollEvents();
        }
        finally
        {
            _handler = null;
        }
    }

    public void Send(int connection, ReadOnlySpan<byte> message)
    {
        if (_peers.TryGetValue(connection, out NetPeer? peer))
        {
            // Unknown or already disconnected connections are silently ignored.
            peer.Send(message, DeliveryMethod.ReliableOrdered);
        }
    }

    public void Disconnect(int connection)
    {
        if (_peers.TryGetValue(connection, out NetPeer? peer))
        {
            // The peer stays in _peers until the disconnect event arrives during a later Poll.
            _manager.DisconnectPeer(peer);
        }
    }

    public int Backlog(int connection) =>
        _peers.TryGetValue(connection, out NetPeer? peer) ? peer.GetPacketsCountInReliableQueue(0, true) : 0;

    public void Dispose() => _manager.Stop();
}

/// <summary>Client end of the LiteNet transport.</summary>
public sealed class LiteNetClient : IClientTransport, IDisposable
{
    private readonly NetManager _manager;
    private readonly EventBasedNetListener _listener = new EventBasedNetListener();
    private NetPeer? _peer;
    private IClientTransportHandler? _handler;

    /// <summary>Initiates the connection; it completes during a later <see cref="Poll"/>.</summary>
    public LiteNetClient(string host, int port, LiteNetOptions? options = null)
    {
        options ??= new LiteNetOptions();
        _manager = new NetManager(_listener);
        options.Apply(_manager);

        _listener.PeerConnectedEvent += _ =>
        {
            IsConnected = true;
            _handler?.OnConnected();
        };

        _listener.PeerDisconnectedEvent += (_, _) =>
        {
            // Checking _peer as well reports a connection attempt that failed before it ever
            // connected; once _peer is cleared, later events stay silent.
            bool wasConnected = IsConnected || _peer is not null;
            IsConnected = false;
            _peer = null;
            if (wasConnected)
            {
                _handler?.OnDisconnected();
            }
        };

        _listener.NetworkReceiveEvent += (_, reader, _, _) =>
            _handler?.OnMessage(reader.GetRemainingBytesSpan());

        if (!_manager.Start())
        {
            throw new InvalidOperationException("Couldn't open a UDP socket.");
        }

        // The key travels in the handshake and must match the server's ConnectionKey.
        _peer = _manager.Connect(host, port, options.ConnectionKey);
    }

    public bool IsConnected { get; private set; }

    public void Poll(IClientTransportHandler handler)
    {
        _handler = handler;
        try
        {
            _manager.PollEvents();
        }
        finally
        {
            _handler = null;
        }
    }

    public void Send(ReadOnlySpan<byte> message)
    {
        // Messages sent before the connection completes, or after it ends, are dropped.
        if (IsConnected)
        {
            _peer?.Send(message, DeliveryMethod.ReliableOrdered);
        }
    }

    public void Disconnect()
    {
        NetPeer? peer = _peer;
        if (peer is not null)
        {
            // IsConnected stays true until the disconnect event is processed by Poll.
            _manager.DisconnectPeer(peer);
        }
    }

    public void Dispose() => _manager.Stop();
}
