using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Settlings.Transport;

/// <summary>How a WebSocket client trusts its server.</summary>
public sealed record WebSocketClientOptions
{
    /// <summary>The SHA-256 fingerprint of the server's certificate, as hex (the form
    /// SelfSignedCertificate.Fingerprint prints). When set, a wss:// server is trusted when its
    /// certificate has this hash and refused when it hasn't, whoever signed it; null trusts the
    /// system's certificate authorities.</summary>
    public string? PinnedCertificateSha256 { get; init; }
}

/// <summary>The client side of the WebSocket transport: one binary message is one packet, the
/// way WebSocketServer sends them. Its I/O runs on the thread pool; events are queued and handed
/// inward from Poll, like LiteNetClient's.</summary>
public sealed class WebSocketClient : IClientTransport, IDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly ConcurrentQueue<(Kind Kind, byte[]? Bytes)> _inbound = new();
    private readonly Channel<byte[]> _outbound = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();

    public WebSocketClient(Uri uri, WebSocketClientOptions? options = null)
    {
        if (options?.PinnedCertificateSha256 is { } pin)
            _socket.Options.RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is not null
                && Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())).Equals(pin, StringComparison.OrdinalIgnoreCase);
        // Returns before the handshake completes; IsConnected stays false until the Connected
        // event is handed out by a later Poll.
        _ = RunAsync(uri);
    }

    public bool IsConnected { get; private set; }

    public void Poll(IClientTransportHandler handler)
    {
        while (_inbound.TryDequeue(out var item))
            switch (item.Kind)
            {
                case Kind.Connected: IsConnected = true; handler.OnConnected(); break;
                case Kind.Disconnected: IsConnected = false; handler.OnDisconnected(); break;
                case Kind.Message: handler.OnMessage(item.Bytes); break;
            }
    }

    public void Send(ReadOnlySpan<byte> message)
    {
        // Messages sent before the handshake completes are dropped, not queued.
        if (IsConnected)
            _outbound.Writer.TryWrite(message.ToArray());
    }

    public void Disconnect()
    {
        // Completing lets the send loop flush queued packets and then close normally; an attempt
        // still connecting is cancelled.
        _outbound.Writer.TryComplete();
        if (_socket.State != WebSocketState.Open)
            _stop.Cancel();
    }

    public void Dispose()
    {
        Disconnect();
        // The close is given two seconds before the connection is cut.
        _stop.CancelAfter(TimeSpan.FromSeconds(2));
    }

    private async Task RunAsync(Uri uri)
    {
        try
        {
            await _socket.ConnectAsync(uri, _stop.Token).ConfigureAwait(false);
            _inbound.Enqueue((Kind.Connected, null));
            var sending = SendLoopAsync();
            try
            {
                await ReceiveLoopAsync().ConfigureAwait(false);
            }
            finally
            {
                _outbound.Writer.TryComplete();
                await sending.ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException
            or IOException)
        {
            // A refused or dropped connection is the connection ending, not a failure to report.
        }
        finally
        {
            // Queued once, also for an attempt that never connected.
            _inbound.Enqueue((Kind.Disconnected, null));
            _socket.Dispose();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseSent)
        {
            var result = await _socket.ReceiveAsync(buffer, _stop.Token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
                return;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                _inbound.Enqueue((Kind.Message, message.ToArray()));
                message.SetLength(0);
            }
        }
    }

    private async Task SendLoopAsync()
    {
        try
        {
            await foreach (var packet in _outbound.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
                await _socket.SendAsync(packet, WebSocketMessageType.Binary, true, _stop.Token).ConfigureAwait(false);
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, _stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException
            or IOException or InvalidOperationException)
        {
            // The connection ended while sending; the receive loop reports it.
        }
    }

    private enum Kind { Connected, Disconnected, Message }
}
