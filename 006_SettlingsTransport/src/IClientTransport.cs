namespace Settlings.Transport;

/// <summary>
/// A client's single connection: it is connected or it isn't.
/// </summary>
public interface IClientTransport : IDisposable
{
    bool IsConnected { get; }
    void Poll(IClientTransportHandler handler);
    void Send(ReadOnlySpan<byte> message);
    void Disconnect();
}

/// <summary>
/// Payload spans are valid for the call that delivers them only.
/// </summary>
public interface IClientTransportHandler
{
    void OnConnected();
    void OnDisconnected();
    /// <summary>
    /// Copy the bytes to keep them, because the span is only valid during this call.
    /// </summary>
    void OnMessage(ReadOnlySpan<byte> message);
}
