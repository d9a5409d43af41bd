using System.Collections.Concurrent;
using System.Net;
using LiteNetLib;
using LiteNetLib.Layers;
using LiteNetLib.Utils;

namespace Settlings.Transport;

/// <summary>
/// A single peer UDP socket that both *talks* and can *be talked to*,
/// without committing to a direction.
///
/// Every link is full-duplex on one socket: it carries the host's
/// `ServerWorldStream` on channel 0 (the authority side serves these) and
/// `MeshFrame`s on channel 1 (anyone relays these). Roles are per message, not
/// per socket — `Host`, `ConnectGame` and `SendMesh` can be used together, at once.
///
/// Reachability is solved by LiteNetLib's own NAT punch-through module rather
/// than reimplemented here: `Connect` to an address that's already known is a
/// direct `ConnectRequest`; `RequestIntroduction` asks a mutually-reachable peer
/// to broker one, and that one comes back as `INatPunchListener` events.
/// </summary>
public sealed class MeshNode : IDisposable
{
    /// <summary>
    /// The host's world stream and the game-closed marker travel on this channel.
    /// </summary>
    private const byte GameChannel = 0;
    private const byte MeshChannel = 1;

    // Bounds only the *unmatched* requests; once it's full they are all dropped.
    private const int MaxPendingIntroductions = 64;

    // Sent on the game channel by either side to end a game connection.
    private static readonly byte[] GameClosed = [0, 1];

    /// <summary>
    /// One socket serves every role: the hosted game, the outgoing game connection and mesh
    /// relaying.
    /// </summary>
    private readonly NetManager _manager;
    private readonly EventBasedNetListener _listener = new();
    private readonly EventBasedNatPunchListener _nat = new();
    private readonly FaultLayer _faults = new();
    /// <summary>
    /// Guards links, both event queues, the game link and the introductions. LiteNetLib raises
    /// events on its own thread because UnsyncedEvents is on.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _key;
    private readonly Dictionary<int, Link> _links = [];
    private readonly Queue<MeshEvent> _mesh = new();
    private readonly HostSide _host;
    private GameLink? _game;
    private int _nextLink = 1;
    private int _nextConnection = 1;
    private bool _disposed;

    // token -> both sides' advertised addresses, for whichever introduction
    // request arrives second
    private readonly Dictionary<string, (IPEndPoint X, IPEndPoint Y)> _introductions = [];

    public MeshNode(int port = 0, LiteNetOptions? options = null)
    {
        options ??= new();
        _key = options.ConnectionKey;
        _host = new(this);

        // ChannelsCount must stay at 2 or sends on MeshChannel fall outside the configured
        // channels.
        _manager = new(_listener, _faults)
        {
            UnsyncedEvents = true,
            NatPunchEnabled = true,
            ChannelsCount = 2,
        };
        // Applied after the defaults above, so the options can override them.
        options.Apply(_manager);
        _manager.NatPunchModule.UnsyncedEvents = true;
        _manager.NatPunchModule.Init(_nat);

        _listener.ConnectionRequestEvent += request =>
        {
            // Counts every connected peer, mesh neighbours as well as game clients, against one
            // limit.
            if (_manager.ConnectedPeersCount < options.MaxConnections)
                request.AcceptIfKey(_key);
            else request.Reject();
        };
        _listener.PeerConnectedEvent += OnPeerConnected;
        _listener.PeerDisconnectedEvent += (peer, _) => OnPeerDisconnected(peer);
        _listener.NetworkReceiveEvent += (peer, reader, channel, _) =>
           OnReceive(peer, channel, reader.GetRemainingBytesSpan());

        _nat.NatIntroductionRequest += OnIntroductionRequest;
        // Both introduced sides reach this and each connects to the other. Connect skips the call
        // when a link to that address already exists.
        _nat.NatIntroductionSuccess += (target, _, _) => Connect(target);

        if (!_manager.Start(port))
            throw new InvalidOperationException($"Couldn't listen on UDP port {port}.");
    }

    public int LocalPort => _manager.LocalPort;

    /// <summary>
    /// Test-only. Drops both directions on every link of this node at once;
    /// `SimulateCut(port)` severs just one.
    /// </summary>
    public bool SimulateOffline { get => _faults.Offline; set => _faults.Offline = value; }

    /// <summary>Severs or restores one peer's link by its remote UDP port.</summary>
    public void SimulateCut(int port, bool cut)
    {
        // A cut port only stays in the dictionary while it is cut, so the IsEmpty fast path in
        // FaultLayer holds whenever nothing is cut.
        if (cut) _faults.Cut[port] = true; else _faults.Cut.TryRemove(port, out _);
    }

    private sealed class FaultLayer : PacketLayerBase
    {
        public volatile bool Offline;
        public readonly ConcurrentDictionary<int, bool> Cut = new();

        private static readonly IPEndPoint Nowhere = new(IPAddress.Loopback, 9);

        public FaultLayer() : base(0) { }

        public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
        {
            // A zero length makes LiteNetLib discard the datagram, as though it never arrived.
            if (Offline || (!Cut.IsEmpty && Cut.ContainsKey(endPoint.Port)))
                length = 0;
        }

        public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
        {
            // Outbound packets are sent to the discard port on loopback instead of being dropped,
            // so the send call itself still succeeds.
            if (Offline || (!Cut.IsEmpty && Cut.ContainsKey(endPoint.Port)))
                endPoint = Nowhere;
        }
    }

    // --- roles -------------------------------------------------------------

    public IServerTransport Host => _host;

    public bool Hosting
    {
        get { lock (_lock) return _host.Open; }
        set { lock (_lock) _host.Open = value; }
    }

    public IClientTransport ConnectGame(IPEndPoint remote)
    {
        lock (_lock)
        {
            // Only one outgoing game connection is kept. Replacing it tells the old remote that
            // the game is closed.
            _game?.CloseLocked(true);
            var game = new GameLink(this, Normalize(remote));
            _game = game;

            // already connected (i.e. it was a mesh neighbour): no second handshake
            var existing = FindLinkLocked(game.Remote);
            // Binding queues Up right away because the peer handshake has already finished.
            if (existing != null) game.BindLocked(existing);
            else _manager.Connect(game.Remote, _key);

            return game;
        }
    }

    public IClientTransport ConnectGame(string host, int port) => ConnectGame(Resolve(host, port));

    /// <summary>
    /// Links store normalized addresses. Without this, an IPv4-mapped IPv6 endpoint would never
    /// equal the stored one, and the same peer would get a second handshake.
    /// </summary>
    private static IPEndPoint Normalize(IPEndPoint endPoint) =>
        endPoint.Address.IsIPv4MappedToIPv6
            ? new IPEndPoint(endPoint.Address.MapToIPv4(), endPoint.Port)
            : endPoint;

    /// <summary>
    /// Prefers an IPv4 address for `host` rather than letting the OS pick the
    /// family for `Connect`.
    /// </summary>
    private static IPEndPoint Resolve(string host, int port)
    {
        if (IPAddress.TryParse(host, out var literal)) return new(literal, port);
        var addresses = Dns.GetHostAddresses(host);
        // Falls back to the first address of any family. This throws if DNS returns no addresses.
        return new(addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                   ?? addresses[0], port);
    }

    // --- the mesh side: LiteNetLib NAT punch ---------------------------------

    /// <summary>
    /// Reach `remote` if at all possible: direct handshake where the route
    /// allows it, punched where it doesn't.
    /// </summary>
    public void Connect(IPEndPoint remote)
    {
        remote = Normalize(remote);
        lock (_lock)
            if (!_disposed && FindLinkLocked(remote) == null) _manager.Connect(remote, _key);
    }

    /// <summary>
    /// Ask `introducer` to broker a punched link between us and whichever peer
    /// asked on `token`. That peer calls this with the matching token; LiteNetLib
    /// fires `NatIntroductionSuccess` on both sides, which `Connect`s to the other.
    /// </summary>
    public void RequestIntroduction(IPEndPoint introducer, string token) =>
        _manager.NatPunchModule.SendNatIntroduceRequest(Normalize(introducer), token);

    private void OnIntroductionRequest(IPEndPoint local, IPEndPoint remote, string token)
    {
        lock (_lock)
        {
            // After Dispose, NatIntroduce would try to use a manager that has been stopped.
            if (_disposed) return;

            if (_introductions.TryGetValue(token, out var other))
            {
                // A requester may re-ask while it waits for the second one, so a
                // duplicate is expected: same remote, nothing to do.
                if (other.Y.Equals(remote)) return;
                // The pending entry is removed before introducing. A third request on the same
                // token then starts a new pair rather than matching this one.
                _introductions.Remove(token);
                // Each side's internal and external address is passed, so LiteNetLib can try both
                // routes.
                _manager.NatPunchModule.NatIntroduce(other.X, other.Y, local, remote, token);
            }
            else if (_introductions.Count < MaxPendingIntroductions)
                _introductions[token] = (local, remote);
            else _introductions.Clear();
        }
    }

    // --- mesh frames --------------------------------------------------------

    public IPEndPoint? AddressOf(int link)
    {
        lock (_lock)
        {
            // _links is keyed by the LiteNetLib peer id, not by our link id, so lookup by link id
            // scans all values.
            var found = _links.Values.FirstOrDefault(l => l.Id == link);
            return found != null ? EndPointOf(found.Peer) : null;
        }
    }

    /// <summary>Milliseconds since anything arrived on `link`, or null if it's gone.</summary>
    public int? QuietMs(int link)
    {
        lock (_lock)
        {
            var found = _links.Values.FirstOrDefault(l => l.Id == link);
            // TimeSinceLastPacket is cast straight to int, so the value is truncated.
            return found == null ? null : (int)found.Peer.TimeSinceLastPacket;
        }
    }

    public void SendMesh(int link, ReadOnlySpan<byte> message)
    {
        lock (_lock)
        {
            var found = _links.Values.FirstOrDefault(l => l.Id == link);
            if (found != null) found.Peer.Send(message, MeshChannel, DeliveryMethod.ReliableOrdered);
        }
    }

    public void DropLink(int link)
    {
        lock (_lock)
        {
            var found = _links.Values.FirstOrDefault(l => l.Id == link);
            if (found != null) _manager.DisconnectPeer(found.Peer);
        }
    }

    public void PollMesh(IMeshHandler handler)
    {
        while (true)
        {
            MeshEvent e;
            // Only the dequeue holds the lock, so a handler may call back into this node, for
            // example SendMesh, without deadlocking.
            lock (_lock)
                if (!_mesh.TryDequeue(out e)) return;

            switch (e.Kind)
            {
                case EventKind.Up: handler.OnLinkUp(e.Link, e.Remote); break;
                case EventKind.Down: handler.OnLinkDown(e.Link); break;
                default: handler.OnMeshMessage(e.Link, e.Data); break;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock) _disposed = true;
        // Stop runs outside the lock because it can raise disconnect events that take _lock.
        _manager.Stop();
    }

    private void OnPeerConnected(NetPeer peer)
    {
        lock (_lock)
        {
            // Link ids start at 1 and are never reused. A reconnect from the same peer gets a new
            // id.
            var link = new Link(peer, _nextLink++);
            _links[peer.Id] = link;
            _mesh.Enqueue(new(EventKind.Up, link.Id, [], EndPointOf(peer)));

            var game = _game;
            // Binds an outgoing game connection whose handshake has just finished. The address
            // check matters because any other peer can also connect during this time.
            if (game != null && game.Link == null && game.Remote.Equals(EndPointOf(peer)))
                game.BindLocked(link);
        }
    }

    private void OnPeerDisconnected(NetPeer peer)
    {
        lock (_lock)
        {
            // A missing entry means the peer never reached OnPeerConnected.
            if (!_links.Remove(peer.Id, out var link))
            {
                // a game connect that never came up
                var game = _game;
                if (game != null && game.Link == null && game.Remote.Equals(EndPointOf(peer)))
                    game.CloseLocked(false);
                return;
            }

            _mesh.Enqueue(new(EventKind.Down, link.Id, [], null));
            // If this link was served as a host connection, the host side also needs a Down event.
            if (link.HostConnection > 0)
                _host.Enqueue(new(EventKind.Down, link.HostConnection, [], null));
            if (_game?.Link == link) _game.CloseLocked(false);
        }
    }

    private void OnReceive(NetPeer peer, byte channel, ReadOnlySpan<byte> data)
    {
        lock (_lock)
        {
            if (!_links.TryGetValue(peer.Id, out var link)) return;
            // A game message that is exactly the GameClosed bytes is read as a close and is never
            // delivered as a message.
            var closed = channel == GameChannel && data.SequenceEqual(GameClosed);

            switch (channel)
            {
                // The same link may be both our game connection and one we serve. A close ends
                // both.
                case GameChannel when closed:
                    if (_game?.Link == link) _game.CloseLocked(false);
                    if (link.HostConnection > 0)
                    {
                        _host.Enqueue(new(EventKind.Down, link.HostConnection, [], null));
                        link.HostConnection = 0;
                    }
                    break;

                case GameChannel:
                    // Messages for our own game connection are checked first. A link to a host we
                    // joined is therefore never treated as a new client of ours.
                    if (_game?.Link == link)
                        _game.Enqueue(new(EventKind.Message, 0, data.ToArray(), null));
                    else if (link.HostConnection > 0)
                        _host.Enqueue(new(EventKind.Message, link.HostConnection, data.ToArray(), null));
                    else if (_host.Open)
                    {
                        // The first game message on a link opens a host connection when hosting.
                        // Up is queued before that message so handlers see them in order.
                        link.HostConnection = _nextConnection++;
                        _host.Enqueue(new(EventKind.Up, link.HostConnection, [], null));
                        _host.Enqueue(new(EventKind.Message, link.HostConnection, data.ToArray(), null));
                    }
                    else peer.Send(GameClosed, GameChannel, DeliveryMethod.ReliableOrdered);
                    break;

                case MeshChannel:
                    _mesh.Enqueue(new(EventKind.Message, link.Id, data.ToArray(), null));
                    break;
            }
        }
    }

    private Link? FindLinkLocked(IPEndPoint remote) =>
        _links.Values.FirstOrDefault(l => EndPointOf(l.Peer).Equals(remote));

    /// <summary>A fresh, normalized copy of the peer's address.</summary>
    private static IPEndPoint EndPointOf(LiteNetLib.NetPeer peer) =>
        Normalize(new IPEndPoint(peer.Address, peer.Port));

    /// <summary>
    /// Link means a link id for mesh events, a host connection id for host events, and is unused
    /// (0) for the game link. Remote is set only for mesh Up.
    /// </summary>
    private readonly record struct MeshEvent(EventKind Kind, int Link, byte[] Data, IPEndPoint? Remote);

    private enum EventKind
    {
        Up,
        Down,
        Message,
    }

    private sealed class Link(NetPeer peer, int id)
    {
        public NetPeer Peer { get; } = peer;
        public int Id { get; } = id;

        // 0 while this link isn't a game connection we serve
        public int HostConnection { get; set; }
    }

    /// <summary>The authority side of channel 0, served over whichever links ask for it.</summary>
    private sealed class HostSide(MeshNode node) : IServerTransport
    {
        private readonly Queue<MeshEvent> _events = new();

        public bool Open { get; set; }

        /// <summary>
        /// Called only while node._lock is held.
        /// </summary>
        public void Enqueue(MeshEvent e) => _events.Enqueue(e);

        public void Poll(IServerTransportHandler handler)
        {
            while (true)
            {
                MeshEvent e;
                lock (node._lock)
                    if (!_events.TryDequeue(out e)) return;

                switch (e.Kind)
                {
                    case EventKind.Up: handler.OnConnected(e.Link); break;
                    case EventKind.Down: handler.OnDisconnected(e.Link); break;
                    default: handler.OnMessage(e.Link, e.Data); break;
                }
            }
        }

        public void Send(int connection, ReadOnlySpan<byte> message)
        {
            lock (node._lock)
                LinkOf(connection)?.Peer.Send(message, GameChannel, DeliveryMethod.ReliableOrdered);
        }

        public void Disconnect(int connection)
        {
            lock (node._lock)
            {
                var link = LinkOf(connection);
                if (link == null) return;
                link.Peer.Send(GameClosed, GameChannel, DeliveryMethod.ReliableOrdered);
                // Clearing the connection id first means a later GameClosed echo from the peer
                // produces no second Down. The mesh link stays up.
                link.HostConnection = 0;
                _events.Enqueue(new(EventKind.Down, connection, [], null));
            }
        }

        public int Backlog(int connection)
        {
            lock (node._lock)
                return LinkOf(connection)?.Peer.GetPacketsCountInReliableQueue(GameChannel, true) ?? 0;
        }

        public void Dispose()
        {
            lock (node._lock)
            {
                Open = false;
                // Closes every served connection while keeping mesh links. Clearing each id stops
                // any further Down events for it.
                foreach (var link in node._links.Values.Where(l => l.HostConnection > 0))
                {
                    link.Peer.Send(GameClosed, GameChannel, DeliveryMethod.ReliableOrdered);
                    _events.Enqueue(new(EventKind.Down, link.HostConnection, [], null));
                    link.HostConnection = 0;
                }
            }
        }

        private Link? LinkOf(int connection) =>
            node._links.Values.FirstOrDefault(l => l.HostConnection == connection);
    }

    /// <summary>Our side of one game connection to a remote host.</summary>
    private sealed class GameLink(MeshNode node, IPEndPoint remote) : IClientTransport
    {
        private readonly Queue<MeshEvent> _events = new();
        private bool _closed;

        public IPEndPoint Remote { get; } = remote;

        public Link? Link { get; private set; }

        public bool IsConnected
        {
            get { lock (node._lock) return Link != null && !_closed; }
        }

        public void Enqueue(MeshEvent e) => _events.Enqueue(e);

        /// <summary>
        /// The caller must hold node._lock.
        /// </summary>
        public void BindLocked(Link link)
        {
            Link = link;
            _events.Enqueue(new(EventKind.Up, 0, [], null));
        }

        public void CloseLocked(bool notifyRemote)
        {
            // Close is idempotent, so exactly one Down is queued even if local and remote closes
            // race.
            if (_closed) return;
            _closed = true;
            if (notifyRemote) Link?.Peer.Send(GameClosed, GameChannel, DeliveryMethod.ReliableOrdered);
            Link = null;
            _events.Enqueue(new(EventKind.Down, 0, [], null));
            // Clears the node's pointer only if this is still the current game link, so a
            // replacement is left alone.
            if (node._game == this) node._game = null;
        }

        public void Poll(IClientTransportHandler handler)
        {
            while (true)
            {
                MeshEvent e;
                lock (node._lock)
                    if (!_events.TryDequeue(out e)) return;

                switch (e.Kind)
                {
                    case EventKind.Up: handler.OnConnected(); break;
                    case EventKind.Down: handler.OnDisconnected(); break;
                    default: handler.OnMessage(e.Data); break;
                }
            }
        }

        public void Send(ReadOnlySpan<byte> message)
        {
            lock (node._lock)
                if (!_closed) Link?.Peer.Send(message, GameChannel, DeliveryMethod.ReliableOrdered);
        }

        public void Disconnect()
        {
            lock (node._lock) CloseLocked(true);
        }

        public void Dispose() => Disconnect();
    }
}
