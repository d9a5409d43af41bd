using System;
using System.Collections.Generic;

using LiteNetLib;
using LiteNetLib.Utils;

namespace Settlings.Transport;

/// <summary>Tuning knobs shared by both ends of a LiteNet transport.</summary>
public sealed record LiteNetOptions
{
    /// <summary>Both ends have to agree on this, or the handshake is dropped.</summary>
    public string ConnectionKey { get; init; } = "settlings";

    /// <summary>Size of the room; NAT punch-through is not supported.</summary>
    public int MaxConnections { get; init; } = 16;

    /// <remarks>LiteNet drops silent peers after this many milliseconds; 0 disables it.</remarks>
    public int DisconnectTimeoutMs { get; init; } = 10_000;

    /// <summary>Artificial latency, for playing with on the local machine.</summary>
    public int SimulatedMinLatencyMs { get; init; }
    /// <summary>Artificial latency, for playing with on the local machine.</summary>
    public int SimulatedMaxLatencyMs { get; init; }

    /// <summary>Artificial packet loss, for playing with on the local machine.</summary>
    public int SimulatedPacketLossPercent { get; init; }

    internal void Apply(NetManager manager)
    {
        manager.DisconnectTimeout = DisconnectTimeoutMs;
        // With AutoRecycle the reader goes back to the pool once a receive callback returns, so
        // the spans handed to OnMessage are valid only for that call; a handler must copy anything
        // it keeps.
        manager.AutoRecycle = true;
        // Latency simulation switches on only when the maximum is positive; a minimum set on its
        // own does nothing.
        if (SimulatedMaxLatencyMs > 0)
        {
            manager.SimulateLatency = true;
            manager.SimulationMinLatency = SimulatedMinLatencyMs;
            manager.SimulationMaxLatency = SimulatedMaxLatencyMs;
        }

        if (SimulatedPacketLossPercent > 0)
        {
            manager.SimulatePacketLoss = true;
            manager.SimulationPacketLossChance = SimulatedPacketLossPercent;
        }
    }
}

/// <summary>Hands frames to whoever is driving the poll, nothing else.</summary>
/// <remarks>
/// LiteNetLib raises its events synchronously from <c>PollEvents</c>, so the handler is stashed for the
/// duration of the call and forwarded to; the listener callbacks are registered once, not per poll.
/// </remarks>
/// <remarks>Port 0 asks the OS for one.</remarks>
public sealed class LiteNetServer : IServerTransport, IDisposable
{
    private readonly EventBasedNetListener _listener = new();
    private readonly NetManager _manager;
    private readonly Dictionary<int, NetPeer> _peers = [];
    private IServerTransportHandler? _handler;

    public LiteNetServer(int port, LiteNetOptions? options = null)
    {
        options ??= new LiteNetOptions();
        // Only channel 0 reaches the handler and is counted by Backlog; anything arriving on
        // channel 1 is dropped.
        _manager = new NetManager(_listener) { ChannelsCount = 2 };
        options.Apply(_manager);

        _listener.ConnectionRequestEvent += request =>
        {
            // Counts peers already connected, so with 16 the seventeenth request is rejected; a
            // wrong key is rejected by AcceptIfKey.
            if (_manager.ConnectedPeersCount < options.MaxConnections)
            {
                request.AcceptIfKey(options.ConnectionKey);
                return;
            }

            request.Reject();
        };
        _listener.PeerConnectedEvent += peer =>
        {
            _peers[peer.Id] = peer;
            _handler?.OnConnected(peer.Id);
        };
        _listener.PeerDisconnectedEvent += (peer, _) =>
        {
            // Remove keeps a disconnect from being reported for an id that never reached
            // OnConnected, or reported twice.
            if (_peers.Remove(peer.Id))
            {
                _handler?.OnDisconnected(peer.Id);
            }
        };
        _listener.NetworkReceiveEvent += (peer, reader, channel, _) =>
        {
            if (channel == 0)
            {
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
        // Events fire only inside PollEvents, so the handler is set for exactly that call and
        // cleared afterwards, even if a handler throws.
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
        // An unknown or already dropped connection is ignored without error.
        if (_peers.TryGetValue(connection, out var peer))
        {
            peer.Send(message, DeliveryMethod.ReliableOrdered);
        }
    }

    public void Disconnect(int connection)
    {
        if (_peers.TryGetValue(connection, out var peer))
        {
            _manager.DisconnectPeer(peer);
        }
    }

    /// <summary>
    /// Packets still in channel 0's reliable ordered queue; 0 for an unknown connection.
    /// </summary>
    public int Backlog(int connection) => _peers.TryGetValue(connection, out var peer)
        ? peer.GetPacketsCountInReliableQueue(0, true) : 0;

    public void Dispose() => _manager.Stop();
}

/// <summary>Just an interface for the transport the client side uses.</summary>
/// <remarks>The server limit is the natural place to reject, and it's the one that's configurable.</remarks>
/// <remarks>
///     LiteNet already sends and ticks on its own thread.
///     NAT punch-through is off; someone has to own a port and be addressable.
///
///     Who owns the sync thread is the lobby host's business.
/// </remarks>
public sealed class LiteNetClient : IClientTransport, IDisposable
{
    private readonly EventBasedNetListener _listener = new();
    private readonly NetManager _manager;
    private NetPeer? _peer;
    private IClientTransportHandler? _handler;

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
        _listener.PeerDisconnectedEvent += (_, __) =>
        {
            // _peer is set as soon as Connect is called, so an attempt that fails before ever
            // connecting still reports OnDisconnected once; clearing both fields stops a repeat
            // event from reporting it again.
            var wasConnected = IsConnected || _peer is not null;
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

        // Returns before the handshake completes; IsConnected stays false until PeerConnectedEvent
        // fires during a later Poll.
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
        // Messages sent before the handshake completes are dropped, not queued.
        if (IsConnected)
            _peer?.Send(message, DeliveryMethod.ReliableOrdered);
    }

    public void Disconnect()
    {
        // Also cancels a pending attempt, since _peer is set before the connection is made.
        if (_peer is { } peer)
        {
            _manager.DisconnectPeer(peer);
        }
    }

    public void Dispose() => _manager.Stop();
}
