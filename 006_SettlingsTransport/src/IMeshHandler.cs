using System.Net;

namespace Settlings.Transport;

/// <summary>
/// Receives the events of links to other peers. Payload spans are valid for the call that
/// delivers them only.
/// </summary>
public interface IMeshHandler
{
    /// <summary>
    /// The link number names this peer in its later OnMeshMessage and OnLinkDown calls.
    /// </summary>
    void OnLinkUp(int link, IPEndPoint remote);
    void OnLinkDown(int link);
    void OnMeshMessage(int link, ReadOnlySpan<byte> message);
}
