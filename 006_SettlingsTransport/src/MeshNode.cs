using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Layers;

namespace Settlings.Transport;

// One LiteNet socket, three jobs. Game traffic rides channel 0 in both directions: a
// game client dialled from here (ConnectGame) gets it from the host it joined, and a
// peer whose first game message reaches an open host becomes a visitor of that host.
// Mesh traffic between hosts rides channel 1. Peers that cannot reach each other
// directly are introduced through LiteNet's NAT punch module.

/// <summary>Settlings' LiteNet transport, mesh and game both.</summary>
public sealed class MeshNode : IDisposable
{
    /// <summary>Sent on the game channel to tell the other end its game connection is closed.</summary>
    private static readonly byte[] GameClosed = [0, 1];

    /// <summary>Game traffic.</summary>
    private const byte GameChannel = 0;

    /// <summary>The mesh's own messages, set off from game traffic at the transport.</summary>
    private const byte MeshChannel = 1;

    private readonly NetManager _manager;
    private readonly string _key;
    private readonly EventBasedNetListener _listener = new();
    private readonly EventBasedNatPunchListener _nat = new();
    private readonly FaultLayer _faults = new();
    private readonly object _lock = new();
    private readonly HostSide _host;
    /// <summary>
    /// Keyed by LiteNet's peer id. The id the mesh sees is Link.Id, so lookups by link id scan the
    /// values.
    /// </summary>
    private readonly Dictionary<int, Link> _links = [];
    private readonly Queue<MeshEvent> _mesh = [];

    // Introduction requests seen once and waiting for their partner's, by token. Bounded
    // by count: past the bound, all pending ones are dropped.
    private const int MaxPendingIntroductions = 64;
    private readonly Dictionary<string, (IPEndPoint Target, IPEndPoint Partner)> _introductions = [];

    private GameLink? _game;
    private int _nextLink = 1;
    /// <summary>
    /// Starts at 1 because 0 in Link.HostConnection means the peer is no visitor.
    /// </summary>
    private int _nextConnection = 1;
    private bool _disposed;

    // Faults, simulated at the packet layer, for tests: a cut port takes no packet in
    // either direction, and offline takes none at all.
    public bool SimulateOffline
    {
        get => _faults.Offline;
        set => _faults.Offline = value;
    }

    public void SimulateCut(int port, bool cut)
    {
        if (cut)
        {
            // A cut port drops packets both ways, whichever remote address they come from or go
            // to. Only the port is compared.
            _faults.Cut[port] = true;
            return;
        }

        // Uncutting a port that was never cut does nothing.
        _faults.Cut.TryRemove(port, out _);
    }

    /// <param name="options">The connection key, the connection limit, and the settings
    /// it applies to the manager.</param>
    public MeshNode(int port = 0, LiteNetOptions? options = null)
    {
        options ??= new LiteNetOptions();
        _key = options.ConnectionKey;
        _host = new HostSide(this);

        // With UnsyncedEvents, listener events fire on LiteNet's own thread, not from a PollEvents
        // call. That is why every handler below takes _lock.
        _manager = new NetManager(_listener, _faults) { UnsyncedEvents = true, NatPunchEnabled = true };
        // Covers GameChannel (0) and MeshChannel (1).
        _manager.ChannelsCount = 2;
        options.Apply(_manager);
        // The punch module has its own UnsyncedEvents flag, so its events also fire without
        // polling.
        _manager.NatPunchModule.UnsyncedEvents = true;
        _manager.NatPunchModule.Init(_nat);

        _listener.ConnectionRequestEvent += request =>
        {
            // Only peers already connected count against the limit.
            if (_manager.ConnectedPeersCount < options.MaxConnections)
            {
                request.AcceptIfKey(_key);
            }
            else
            {
                request.Reject();
            }
        };
        _listener.PeerConnectedEvent += OnPeerConnected;
        _listener.PeerDisconnectedEvent += (peer, _) => OnPeerDisconnected(peer);
        _listener.NetworkReceiveEvent += (peer, reader, channel, _) => OnReceive(peer, channel, reader.GetRemainingBytesSpan());

        _nat.NatIntroductionRequest += OnIntroductionRequest;
        // Once a punch succeeds, the target is dialled as a mesh peer. Connect skips it if a link
        // to it already exists.
        _nat.NatIntroductionSuccess += (target, _, _) => Connect(target);

        if (!_manager.Start(port))
        {
            throw new InvalidOperationException($"Couldn't listen on UDP port {port}.");
        }
    }

    public int LocalPort => _manager.LocalPort;

    /// <summary>Where the other end of a mesh link lives. Null once the link is gone.</summary>
    public IPEndPoint? AddressOf(int link)
    {
        lock (_lock)
        {
            var found = _links.Values.FirstOrDefault(l => l.Id == link);
            return found is null ? null : EndPointOf(found.Peer);
        }
    }

    /// <summary>How long a mesh link has gone without a single packet — any traffic counts,
    /// keepalives included. Null once the link is gone.</summary>
    public int? QuietMs(int link)
    {
        lock (_lock)
        {
            var found = _links.Values.FirstOrDefault(l => l.Id == link);
            // Narrowed from LiteNet's long milliseconds.
            return found is null ? null : (int)found.Peer.TimeSinceLastPacket;
        }
    }

    /// <summary>Opens or closes the game listener.</summary>
    public bool Hosting
    {
        get
        {
            lock (_lock)
            {
                return _host.Open;
            }
        }
        set
        {
            lock (_lock)
            {
                _host.Open = value;
            }
        }
    }

    /// <summary>
    /// Visitors appear on this transport only while Hosting is true.
    /// </summary>
    public IServerTransport Host => _host;

    /// <summary>The host end of this node's game traffic: each peer that opens a game
    /// session here is a connection on its poll.</summary>
    private sealed class HostSide : IServerTransport
    {
        private readonly MeshNode _node;
        private readonly Queue<MeshEvent> _events = [];       // under the node's lock

        public HostSide(MeshNode node) => _node = node;
        public bool Open { get; set; }

        public void Enqueue(MeshEvent e) => _events.Enqueue(e);

        public void Poll(IServerTransportHandler handler)
        {
            // Drains until empty: the handler's own calls may queue more.
            while (true)
            {
                MeshEvent e;
                // The lock is held only to dequeue. The handler runs outside it, so game code
                // doesn't hold up LiteNet's thread.
                lock (_node._lock)
                {
                    if (!_events.TryDequeue(out e))
                    {
                        break;
                    }
                }

                switch (e.Kind)
                {
                    case EventKind.Up:
                        handler.OnConnected(e.Link);
                        break;
                    case EventKind.Down:
                        handler.OnDisconnected(e.Link);
                        break;
                    default:
                        handler.OnMessage(e.Link, e.Data);
                        break;
                }
            }
        }

        public void Send(int connection, ReadOnlySpan<byte> message)
        {
            lock (_node._lock)
            {
                if (LinkOf(connection) is { } link)
                {
                    // An unknown or closed connection is ignored.
                    link.Peer.Send(message, GameChannel, DeliveryMethod.ReliableOrdered);
                }
            }
        }

        public void Disconnect(int connection)
        {
            lock (_node._lock)
            {
                if (LinkOf(connection) is not { } link)
                {
                    // Already gone, and its Down is queued already.
                    return;
                }

                // LiteNet closes a peer silently, so a visitor the host turned away on
                // application grounds would otherwise wait out the loss timeout.
                link.Peer.Send(GameClosed, GameChannel, DeliveryMethod.ReliableOrdered);
                // The peer stays linked for the mesh, so no disconnect event will follow. The Down
                // is queued here instead. Zeroing the connection also keeps OnPeerDisconnected
                // from queueing a second Down. A later game message from this peer opens a fresh
                // connection if the host is still open.
                link.HostConnection = 0;
                _events.Enqueue(new MeshEvent(EventKind.Down, connection, [], null));
            }
        }

        public int Backlog(int connection)
        {
            lock (_node._lock)
            {
                // Counts reliable-ordered game packets not yet acknowledged by the peer. An
                // unknown connection gives 0.
                return LinkOf(connection)?.Peer.GetPacketsCountInReliableQueue(GameChannel, true) ?? 0;
            }
        }

        public void Dispose()
        {
            lock (_node._lock)
            {
                Open = false;
                // Closes every visitor but leaves the mesh links themselves up.
                foreach (var link in _node._links.Values.Where(l => l.HostConnection > 0).ToArray())
                {
                    link.Peer.Send(GameClosed, GameChannel, DeliveryMethod.ReliableOrdered);
                    _events.Enqueue(new MeshEvent(EventKind.Down, link.HostConnection, [], null));
                    link.HostConnection = 0;
                }
            }
        }

        private Link? LinkOf(int connection)
        {
            return _node._links.Values.FirstOrDefault(l => l.HostConnection == connection);
        }
    }

    /// <summary>Opens the game connection to a host, reusing a mesh link to it if there
    /// is one, else dialling it. Returns before the link is up; Up comes through the
    /// returned transport's own poll.</summary>
    public IClientTransport ConnectGame(IPEndPoint remote)
    {
        lock (_lock)
        {
            // One game link at a time: the old one closes first.
            _game?.CloseLocked(notifyRemote: true);

            // Normalized so it compares equal to EndPointOf, which turns IPv4-mapped IPv6
            // addresses into IPv4.
            var link = new GameLink(this, Normalize(remote));
            _game = link;
            var existing = FindLinkLocked(link.Remote);
            if (existing is not null)
            {
                // The link is already up, so Up is queued at once.
                link.BindLocked(existing);
                return link;
            }

            // Up comes later, from OnPeerConnected. If the dial fails, OnPeerDisconnected closes
            // this link instead.
            _manager.Connect(link.Remote, _key);
            return link;
        }
    }

    public IClientTransport ConnectGame(string host, int port)
        => ConnectGame(Resolve(host, port));

    /// <summary>Connects to a mesh peer; the result arrives as a MeshEvent.Up.</summary>
    public void Connect(IPEndPoint remote)
    {
        remote = Normalize(remote);
        lock (_lock)
        {
            // No relink once Dispose has begun.
            if (!_disposed && FindLinkLocked(remote) is null)
            {
                _manager.Connect(remote, _key);
            }
        }
    }

    /// <summary>Asks the introducer to punch this node through to the peer that sends the
    /// same token.</summary>
    public void RequestIntroduction(IPEndPoint introducer, string token)
        => _manager.NatPunchModule.SendNatIntroduceRequest(Normalize(introducer), token);

    public void SendMesh(int link, ReadOnlySpan<byte> message)
    {
        lock (_lock)
        {
            // Sends to a link that is gone are dropped.
            if (_links.Values.FirstOrDefault(l => l.Id == link) is { } found)
            {
                found.Peer.Send(message, MeshChannel, DeliveryMethod.ReliableOrdered);
            }
        }
    }

    public void DropLink(int link)
    {
        lock (_lock)
        {
            if (_links.Values.FirstOrDefault(l => l.Id == link) is { } found)
            {
                // The Down comes later, from LiteNet's disconnect event through
                // OnPeerDisconnected.
                _manager.DisconnectPeer(found.Peer);
            }
        }
    }

    public void PollMesh(IMeshHandler handler)
    {
        while (true)
        {
            MeshEvent e;
            lock (_lock)
            {
                if (!_mesh.TryDequeue(out e))
                {
                    break;
                }
            }

            switch (e.Kind)
            {
                case EventKind.Up:
                    handler.OnLinkUp(e.Link, e.Remote!);
                    break;
                case EventKind.Down:
                    handler.OnLinkDown(e.Link);
                    break;
                default:
                    handler.OnMeshMessage(e.Link, e.Data);
                    break;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Set under the lock so Connect and OnIntroductionRequest see it before Stop runs.
            _disposed = true;
        }
        _manager.Stop();
    }

    private void OnPeerConnected(NetPeer peer)
    {
        lock (_lock)
        {
            // Link ids come from the node's own counter and are never reused, so a stale id finds
            // nothing rather than a newer peer.
            var link = new Link(peer, _nextLink++);
            _links[peer.Id] = link;
            // Every connected peer is a mesh link, including one dialled for a game.
            _mesh.Enqueue(new MeshEvent(EventKind.Up, link.Id, [], EndPointOf(peer)));

            // If this was the link a client asked for, it serves that game now.
            if (_game is { Link: null } game && game.Remote.Equals(EndPointOf(peer)))
            {
                game.BindLocked(link);
            }
        }
    }

    private void OnPeerDisconnected(NetPeer peer)
    {
        lock (_lock)
        {
            // A peer that is not in _links never came up.
            if (!_links.Remove(peer.Id, out var link))
            {
                // A connect that never came up: if the game was waiting on it, the
                // game's attempt is over.
                if (_game is { Link: null } game && game.Remote.Equals(EndPointOf(peer)))
                {
                    game.CloseLocked(notifyRemote: false);
                }
                return;
            }

            _mesh.Enqueue(new MeshEvent(EventKind.Down, link.Id, [], null));
            if (link.HostConnection > 0)
            {
                _host.Enqueue(new MeshEvent(EventKind.Down, link.HostConnection, [], null));
            }
            if (_game?.Link == link)
            {
                // No GameClosed here, since the peer is already gone.
                _game.CloseLocked(notifyRemote: false);
            }
        }
    }

    private void OnReceive(NetPeer peer, byte channel, ReadOnlySpan<byte> data)
    {
        lock (_lock)
        {
            // Packets from peers without a link are dropped.
            if (!_links.TryGetValue(peer.Id, out var link))
            {
                return;
            }

            switch (channel)
            {
                case MeshChannel:
                    _mesh.Enqueue(new MeshEvent(EventKind.Message, link.Id, data.ToArray(), null));
                    break;

                // This case must stay above the plain GameChannel case: with "when", the first
                // matching case wins.
                case GameChannel when data.SequenceEqual(GameClosed):
                    if (_game?.Link == link)
                    {
                        _game.CloseLocked(notifyRemote: false);
                    }
                    if (link.HostConnection > 0)
                    {
                        _host.Enqueue(new MeshEvent(EventKind.Down, link.HostConnection, [], null));
                        link.HostConnection = 0;
                    }
                    break;

                case GameChannel:
                    // The game's own host link is routed first, ahead of the visitor route.
                    if (_game?.Link == link)
                    {
                        // Traffic from the host this node's game is connected to.
                        _game.Enqueue(new MeshEvent(EventKind.Message, 0, data.ToArray(), null));
                    }
                    else if (link.HostConnection > 0)
                    {
                        _host.Enqueue(new MeshEvent(EventKind.Message, link.HostConnection, data.ToArray(), null));
                    }
                    else if (_host.Open)
                    {
                        // The first game message from a peer opens a visitor connection
                        // for the host.
                        link.HostConnection = _nextConnection++;
                        _host.Enqueue(new MeshEvent(EventKind.Up, link.HostConnection, [], null));
                        // Up is queued before the first message so the handler meets the
                        // connection first.
                        _host.Enqueue(new MeshEvent(EventKind.Message, link.HostConnection, data.ToArray(), null));
                    }
                    else
                    {
                        // No world open: close it rather than letting LiteNet's silent
                        // disconnect strand the client until its loss timeout.
                        peer.Send(GameClosed, GameChannel, DeliveryMethod.ReliableOrdered);
                    }
                    break;
            }
        }
    }

    private void OnIntroductionRequest(IPEndPoint local, IPEndPoint remote, string token)
    {
        lock (_lock)
        {
            // A disposed node introduces no one.
            if (_disposed)
            {
                return;
            }

            // The second request under a token pairs with the first: the two are
            // introduced to each other. A repeat from the same partner is ignored.
            if (_introductions.TryGetValue(token, out var recorded))
            {
                // Repeats from the same external endpoint would otherwise introduce a peer to
                // itself.
                if (!recorded.Partner.Equals(remote))
                {
                    _introductions.Remove(token);
                    // LiteNet takes the first requester's internal and external endpoints, then
                    // the second's. The token is spent once the pair is introduced.
                    _manager.NatPunchModule.NatIntroduce(recorded.Target, recorded.Partner, local, remote, token);
                }
                return;
            }

            // Holds at most 64 pending tokens.
            if (_introductions.Count < MaxPendingIntroductions)
            {
                _introductions[token] = (local, remote);
                return;
            }

            // Over the bound: drop every pending introduction.
            _introductions.Clear();
        }
    }

    private Link? FindLinkLocked(IPEndPoint remote)
        => _links.Values.FirstOrDefault(l => EndPointOf(l.Peer).Equals(remote));

    private static IPEndPoint EndPointOf(NetPeer peer) => Normalize(new IPEndPoint(peer.Address, peer.Port));

    private static IPEndPoint Normalize(IPEndPoint endPoint)
        => endPoint.Address.IsIPv4MappedToIPv6
            ? new IPEndPoint(endPoint.Address.MapToIPv4(), endPoint.Port)
            : endPoint;

    private static IPEndPoint Resolve(string host, int port)
    {
        if (IPAddress.TryParse(host, out var address))
        {
            return new IPEndPoint(address, port);
        }

        var all = Dns.GetHostAddresses(host);
        // Prefers an IPv4 address, else the first one returned.
        return new IPEndPoint(all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all[0], port);
    }

    /// <summary>Drops traffic to and from cut ports, or all traffic while Offline: inbound
    /// by zeroing its length, outbound by sending it to a discard port instead.</summary>
    private sealed class FaultLayer : PacketLayerBase
    {
        public readonly ConcurrentDictionary<int, bool> Cut = new();
        public volatile bool Offline;

        /// <summary>
        /// Adds no bytes to a packet.
        /// </summary>
        public FaultLayer() : base(0)
        {
        }

        public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
        {
            // IsEmpty is checked first to skip the lookup when nothing is cut. Inbound packets are
            // matched on their source port.
            if (Offline || (!Cut.IsEmpty && Cut.ContainsKey(endPoint.Port)))
            {
                // A zero length drops the packet.
                length = 0;
            }
        }

        public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
        {
            // Outbound packets are matched on their destination port.
            if (Offline || (!Cut.IsEmpty && Cut.ContainsKey(endPoint.Port)))
            {
                endPoint = Nowhere;
            }
        }

        // Port 9 is discard: nothing answers there.
        private static readonly IPEndPoint Nowhere = new(IPAddress.Loopback, 9);
    }

    /// <summary>The game end of a link to a host: one per connect, so a superseded call's
    /// late answer finds its link closed rather than handed to the new one. Up and Down
    /// come through this transport's own poll, in order.</summary>
    private sealed class GameLink : IClientTransport
    {
        private readonly MeshNode _node;
        private readonly Queue<MeshEvent> _events = [];       // under the node's lock
        /// <summary>
        /// Never cleared: each ConnectGame makes a new GameLink, so a closed one stays closed.
        /// </summary>
        private bool _closed;

        public GameLink(MeshNode node, IPEndPoint remote)
        {
            _node = node;
            Remote = remote;
        }

        public IPEndPoint Remote { get; }
        public Link? Link { get; private set; }                // under the node's lock
        public bool IsConnected
        {
            get
            {
                lock (_node._lock)
                {
                    return Link is not null && !_closed;
                }
            }
        }

        public void Enqueue(MeshEvent e) => _events.Enqueue(e);

        public void BindLocked(Link link)
        {
            Link = link;
            _events.Enqueue(new MeshEvent(EventKind.Up, 0, [], null));
        }

        public void CloseLocked(bool notifyRemote)
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            if (notifyRemote)
            {
                // A link that never came up has no peer to notify.
                Link?.Peer.Send(GameClosed, GameChannel, DeliveryMethod.ReliableOrdered);
            }
            Link = null;
            _events.Enqueue(new MeshEvent(EventKind.Down, 0, [], null));

            // Only the current game clears _node._game, so a superseded link never unhooks its
            // replacement.
            if (_node._game == this)
            {
                _node._game = null;
            }
        }

        public void Poll(IClientTransportHandler handler)
        {
            while (true)
            {
                MeshEvent e;
                lock (_node._lock)
                {
                    if (!_events.TryDequeue(out e))
                    {
                        break;
                    }
                }

                switch (e.Kind)
                {
                    case EventKind.Up:
                        handler.OnConnected();
                        break;
                    case EventKind.Down:
                        handler.OnDisconnected();
                        break;
                    default:
                        handler.OnMessage(e.Data);
                        break;
                }
            }
        }

        public void Send(ReadOnlySpan<byte> message)
        {
            lock (_node._lock)
            {
                // Messages sent before Up, or after close, are dropped.
                if (!_closed)
                {
                    Link?.Peer.Send(message, GameChannel, DeliveryMethod.ReliableOrdered);
                }
            }
        }

        public void Disconnect()
        {
            lock (_node._lock)
            {
                CloseLocked(notifyRemote: true);
            }
        }

        public void Dispose() => Disconnect();
    }

    /// <summary>
    /// Remote is set only on a mesh Up.
    /// </summary>
    private readonly record struct MeshEvent(EventKind Kind, int Link, byte[] Data, IPEndPoint? Remote);

    private enum EventKind
    {
        Up, Down, Message,
    }

    private sealed class Link(NetPeer peer, int id)
    {
        public NetPeer Peer { get; } = peer;
        public int Id { get; } = id;

        /// <summary>The host's connection for this peer as a visitor; 0 when it is none.</summary>
        public int HostConnection { get; set; }
    }
}
