using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Settlings.Transport.WebSockets;

/// <summary>
/// The options of the self-hosted secure-WebSocket server: the sample transport for publishing and testing.  Kestrel
/// listens on one endpoint and maps one WebSocket path onto it; each WebSocket message is one packet.
/// </summary>
public sealed record WebSocketServerOptions
{
    /// <summary>The port the server listens on; 0 takes a free one, and the bound port is <see cref="WebSocketServer.Port"/>.</summary>
    public int Port { get; init; }

    /// <summary>The interface the endpoint listens on; public by default, so a browser over a VPN or tunnel can reach it.</summary>
    public IPAddress Address { get; init; } = IPAddress.Any;

    /// <summary>The TLS certificate; null serves plain text (local testing only).</summary>
    public X509Certificate2? Certificate { get; init; }

    /// <summary>The WebSocket path the transport is served on.</summary>
    public string Path { get; init; } = "/play";

    /// <summary>The largest packet a peer may send before the connection is closed.</summary>
    public int MaxInboundMessageBytes { get; init; } = 64 * 1024;

    /// <summary>The connections admitted at once, refusing more before the WebSocket handshake completes.</summary>
    public int MaxConnections { get; init; } = 64;
}
