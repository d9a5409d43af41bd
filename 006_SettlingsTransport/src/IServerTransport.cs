using System;
using LiteNetLib;

namespace Settlings.Transport;

/// <summary>
/// One socket, many connections, each named by an int the transport hands out.
/// </summary>
public interface IServerTransport : IDisposable
{
    /// <summary>Delivers everything waiting. Call once per tick.</summary>
    void Poll(IServerTransportHandler handler);
    /// <summary>
    /// connection is an int the transport handed out through OnConnected.
    /// </summary>
    void Send(int connection, ReadOnlySpan<byte> message);
    void Disconnect(int connection);
    /// <summary>
    /// Reports what is still waiting to go out on that connection.
    /// </summary>
    int Backlog(int connection);
}

/// <summary>
/// Payload spans are valid for the call that delivers them only.
/// </summary>
public interface IServerTransportHandler
{
    void OnConnected(int connection);
    void OnDisconnected(int connection);
    void OnMessage(int connection, ReadOnlySpan<byte> message);
}
