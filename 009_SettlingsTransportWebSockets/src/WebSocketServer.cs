/*
 * Runs a Kestrel-hosted WebSocket endpoint and turns each connection's asynchronous I/O into
 * events that the caller drains on its own thread. ServeAsync admits a socket, gives it the next
 * id and registers its Connection, then runs a receive loop alongside a send loop. Connects,
 * disconnects and received messages go into one concurrent queue, and Poll empties that queue into
 * the handler. Send copies packets into the connection's outbound channel, and the send loop
 * drains it, while Pending feeds Backlog. Disconnect and the serve's cleanup both try to remove
 * the id, and whichever removes it reports the one Disconnected event.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Channels;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Settlings.Transport.WebSockets;

/// <summary>
/// The sample secure-WebSocket server endpoint: an ASP.NET host on one Kestrel endpoint (TLS when a certificate is
/// configured), mapping one WebSocket path onto the transport contract.  Events raised by its I/O threads are queued and handed
/// inward from <see cref="Poll"/>.
/// </summary>
public sealed class WebSocketServer : IServerTransport, IDisposable
{
    private readonly WebApplication _app;
    private readonly WebSocketServerOptions _options;
    /// <summary>
    /// I/O threads write to this queue and Poll reads it; Bytes is null except for Message events.
    /// </summary>
    private readonly ConcurrentQueue<(int Connection, Kind Kind, byte[]? Bytes)> _inbound = new();
    /// <summary>
    /// Live connections by id; TryRemove succeeding chooses the single caller that reports a
    /// connection's end.
    /// </summary>
    private readonly ConcurrentDictionary<int, Connection> _connections = new();
    /// <summary>
    /// The last id handed out, incremented atomically, so the first connection gets 1.
    /// </summary>
    private int _lastConnection;

    /// <param name="options">The options; the server starts listening at once.</param>
    public WebSocketServer(WebSocketServerOptions options)
    {
        _options = options;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(options.Address, options.Port, listen =>
        {
            if (options.Certificate is { } certificate)
                listen.UseHttps(certificate);
        }));
        _app = builder.Build();
        _app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
        _app.Map(options.Path, ServeAsync);
        // Blocks until the host is listening, so the bound port can be read below; with Port 0
        // this is the free port that was chosen.
        _app.StartAsync().GetAwaiter().GetResult();
        var address = _app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address.Replace("://+", "://localhost").Replace("://[::]", "://localhost")).Port;
    }

    /// <inheritdoc />
    public int Port { get; }

    /// <inheritdoc />
    public bool Secure => _options.Certificate is not null;

    /// <inheritdoc />
    public void Poll(IServerTransportHandler handler)
    {
        // Delivers events in queue order on the calling thread, including any events queued while
        // this loop runs.
        while (_inbound.TryDequeue(out var item))
            switch (item.Kind)
            {
                case Kind.Connected: handler.OnConnected(item.Connection); break;
                case Kind.Disconnected: handler.OnDisconnected(item.Connection); break;
                case Kind.Message: handler.OnMessage(item.Connection, item.Bytes!); break;
            }
    }

    /// <inheritdoc />
    public void Send(int connection, ReadOnlySpan<byte> message)
    {
        // Copies the span because the send loop runs later; a packet for an unknown or completed
        // connection is dropped silently.
        if (_connections.TryGetValue(connection, out var state) && state.Outbound.Writer.TryWrite(message.ToArray()))
            Interlocked.Increment(ref state.Pending);   // advisory: a connection that went already reads 0
    }

    /// <inheritdoc />
    public void Disconnect(int connection)
    {
        // Completing the channel lets the send loop flush queued packets and then close normally;
        // the receive loop stops once it sees the id gone.
        if (_connections.TryRemove(connection, out var state))
        {
            state.Outbound.Writer.TryComplete();
            _inbound.Enqueue((connection, Kind.Disconnected, null));
        }
    }

    /// <inheritdoc />
    public int Backlog(int connection) =>
        _connections.TryGetValue(connection, out var state) ? Volatile.Read(ref state.Pending) : 0;

    /// <inheritdoc />
    public void Dispose()
    {
        // Takes a snapshot of the ids because Disconnect removes entries while this loop runs.
        foreach (var connection in _connections.Keys.ToList())
            Disconnect(connection);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        _app.StopAsync(stop.Token).GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private async Task ServeAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        // Refuses with 503 before the handshake, so a refused peer never gets a connection id.
        if (_connections.Count >= _options.MaxConnections)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var id = Interlocked.Increment(ref _lastConnection);
        var state = new Connection();
        _connections[id] = state;
        _inbound.Enqueue((id, Kind.Connected, null));

        // Linked to the request's abort token so it stops both loops; the finally block arms it to
        // cancel after at most two seconds.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        var sending = SendLoopAsync(socket, state, stop);
        try
        {
            await ReceiveLoopAsync(socket, id, stop.Token);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or System.IO.IOException)
        {
            // an abrupt end of the peer is the connection ending, not a failure to report
        }
        finally
        {
            // If Disconnect already removed the id, it has already queued Disconnected, so no
            // second event is queued.
            if (_connections.TryRemove(id, out _))
                _inbound.Enqueue((id, Kind.Disconnected, null));
            state.Outbound.Writer.TryComplete();
            // Gives the send loop two seconds to flush and send its close frame before it is
            // cancelled.
            stop.CancelAfter(TimeSpan.FromSeconds(2));
            await sending;
        }
    }

    private async Task ReceiveLoopAsync(WebSocket socket, int id, CancellationToken cancel)
    {
        var buffer = new byte[16 * 1024];
        using var message = new System.IO.MemoryStream();
        // Also ends after Disconnect removes the id, but only once the pending receive returns.
        while (socket.State == WebSocketState.Open && _connections.ContainsKey(id))
        {
            var result = await socket.ReceiveAsync(buffer, cancel);
            if (result.MessageType == WebSocketMessageType.Close)
                return;
            // Fragments collect in message and the limit counts the whole message: with the
            // default 64 KiB, a fifth full 16 KiB fragment makes 80 KiB and closes the socket.
            // Text messages close it too.
            if (result.MessageType != WebSocketMessageType.Binary || message.Length + result.Count > _options.MaxInboundMessageBytes)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "binary messages up to the size limit only", cancel);
                return;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                // A message that completes after a disconnect is dropped.
                if (_connections.ContainsKey(id))
                    _inbound.Enqueue((id, Kind.Message, message.ToArray()));
                // Keeps the stream's storage for reuse by the next message.
                message.SetLength(0);
            }
        }
    }

    private static async Task SendLoopAsync(WebSocket socket, Connection connection, CancellationTokenSource stop)
    {
        try
        {
            await foreach (var packet in connection.Outbound.Reader.ReadAllAsync(stop.Token))
            {
                // Once the peer has closed, any packets still queued are not sent.
                if (socket.State != WebSocketState.Open)
                    return;
                await socket.SendAsync(packet, WebSocketMessageType.Binary, true, stop.Token);
                // Decrements only after the send finishes, so Backlog still counts the packet in
                // flight.
                Interlocked.Decrement(ref connection.Pending);
            }
            // Reached when the channel has been completed and drained, which starts a normal
            // close.
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException
            or System.IO.IOException or InvalidOperationException)
        {
            // an abrupt end of the peer is the connection ending, not a failure to report
        }
    }

    private enum Kind { Connected, Disconnected, Message }

    /// <summary>
    /// Per-connection state shared by Send, Backlog and the send loop.
    /// </summary>
    private sealed class Connection
    {
        /// <summary>
        /// SingleReader holds because only the send loop reads from this channel.
        /// </summary>
        public readonly Channel<byte[]> Outbound = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        public int Pending;
    }
}
