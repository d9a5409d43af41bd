/*
 * Tests drive each transport only through Poll, using recording handlers that capture connect,
 * disconnect and message callbacks. Until keeps polling until a condition holds and fails after
 * five seconds. The theory builds a UDP, mesh, plain WebSocket or TLS WebSocket pair, waits for
 * the client to connect, then sends bytes in each direction. The facts check that a client pinning
 * a different certificate is refused, and that a combined server numbers connections across its
 * parts and routes messages back to the right part.
 */
using System.Diagnostics;
using System.Net;
using Settlings.Transport;
using Settlings.Transport.WebSockets;

namespace Settlings.Tests.Transport;

public class TransportTests
{
    internal sealed class ServerLog : IServerTransportHandler
    {
        public readonly List<int> Up = [], Down = [];
        public readonly List<(int Connection, byte[] Bytes)> Messages = [];
        public void OnConnected(int connection) => Up.Add(connection);
        public void OnDisconnected(int connection) => Down.Add(connection);
        /// <summary>
        /// The span is copied because a ReadOnlySpan cannot be stored in a list.
        /// </summary>
        public void OnMessage(int connection, ReadOnlySpan<byte> message) => Messages.Add((connection, message.ToArray()));
    }

    internal sealed class ClientLog : IClientTransportHandler
    {
        public bool Up, Down;
        public readonly List<byte[]> Messages = [];
        public void OnConnected() => Up = true;
        public void OnDisconnected() => Down = true;
        public void OnMessage(ReadOnlySpan<byte> message) => Messages.Add(message.ToArray());
    }

    internal static void Until(Func<bool> done, Action poll)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), "timed out");
            poll();
            // The short sleep keeps the loop from spinning between polls.
            Thread.Sleep(5);
        }
    }

    [Theory]
    [InlineData("udp")]
    [InlineData("mesh")]
    [InlineData("ws")]
    [InlineData("wss")]
    public void ServerAndClientExchangePackets(string kind)
    {
        var cleanup = new List<IDisposable>();
        IServerTransport server;
        IClientTransport client;
        switch (kind)
        {
            case "udp":
                // Port 0 asks for a free port, which the client then reads back through LocalPort.
                var udp = new LiteNetServer(0);
                server = udp;
                client = new LiteNetClient("127.0.0.1", udp.LocalPort);
                break;
            case "mesh":
                // A host node with its game open, and a joining player's node dialling its game.
                var host = new MeshNode(0) { Hosting = true };
                var joining = new MeshNode(0);
                // The nodes own the transports used here, so they are disposed at the end, after
                // the using blocks have disposed the transports.
                cleanup.AddRange([host, joining]);
                server = host.Host;
                client = joining.ConnectGame("127.0.0.1", host.LocalPort);
                break;
            default:
                // Only wss gets a certificate; with a null certificate the server speaks plain ws.
                var certificate = kind == "wss" ? SelfSignedCertificate.Create() : null;
                var ws = new WebSocketServer(new WebSocketServerOptions { Address = IPAddress.Loopback, Certificate = certificate });
                server = ws;
                // The client pins the fingerprint of that same self-signed certificate, so the TLS
                // handshake can succeed without a trusted chain.
                client = new WebSocketClient(new Uri($"{kind}://127.0.0.1:{ws.Port}/play"), new WebSocketClientOptions
                {
                    PinnedCertificateSha256 = certificate is null ? null : SelfSignedCertificate.Fingerprint(certificate),
                });
                break;
        }
        using (server)
        using (client)
        {
            var s = new ServerLog();
            var c = new ClientLog();
            // Both sides are polled because the connection can only complete if each side keeps
            // making progress.
            Until(() => c.Up, () => { server.Poll(s); client.Poll(c); });
            client.Send([1, 2, 3]);
            Until(() => s.Messages.Count == 1, () => server.Poll(s));
            Assert.Equal([1, 2, 3], s.Messages[0].Bytes);
            // Assert.Single checks that exactly one connection came up and returns its id, which
            // is used to address the reply.
            server.Send(Assert.Single(s.Up), [4, 5]);
            Until(() => c.Messages.Count == 1, () => client.Poll(c));
            Assert.Equal([4, 5], c.Messages[0]);
        }
        cleanup.ForEach(d => d.Dispose());
    }

    [Fact]
    public void WssWithAnotherPinIsRefused()
    {
        using var server = new WebSocketServer(new WebSocketServerOptions
        {
            Address = IPAddress.Loopback,
            Certificate = SelfSignedCertificate.Create(),
        });
        // This pin comes from a second, freshly created certificate, so it cannot match the
        // server's certificate. The client should then report Down without ever reporting Up.
        using var client = new WebSocketClient(new Uri($"wss://127.0.0.1:{server.Port}/play"),
            new WebSocketClientOptions { PinnedCertificateSha256 = SelfSignedCertificate.Fingerprint(SelfSignedCertificate.Create()) });
        var c = new ClientLog();
        Until(() => c.Down, () => client.Poll(c));
        Assert.False(c.Up);
    }

    [Fact]
    public void MultiServerTransportRoutesEachConnectionToItsPart()
    {
        var a = new LoopbackServer();
        var b = new LoopbackServer();
        using var multi = new MultiServerTransport(a, b);
        var fromA = a.Connect();
        var fromB = b.Connect();
        var s = new ServerLog();
        multi.Poll(s);
        // The connections are numbered in order across the parts: a's connection becomes 1 and b's
        // becomes 2.
        Assert.Equal([1, 2], s.Up);

        fromB.Send([7]);
        multi.Send(1, [8]);
        multi.Poll(s);
        // A message sent from b's client is reported as coming from combined connection 2.
        Assert.Equal((2, 7), (s.Messages[0].Connection, s.Messages[0].Bytes[0]));
        var c = new ClientLog();
        // Sending on connection 1 is routed to part a, so only fromA receives it.
        fromA.Poll(c);
        Assert.Equal([8], Assert.Single(c.Messages));

        fromB.Disconnect();
        multi.Poll(s);
        // Disconnecting b's client is reported as connection 2 going down.
        Assert.Equal([2], s.Down);
    }
}
