using System.Net.Sockets;

namespace Settlings.Transport.Nat;

/// <summary>
/// Asks a router to forward a port to the listener, and to stop doing so again.
/// </summary>
public interface IPortMapper
{
    string Name { get; }
    /// <summary>
    /// lease is how long the router is asked to keep the forward.
    /// </summary>
    Task<PortMapping> Map(int port, string description, TimeSpan lease, CancellationToken cancel);
    /// <summary>
    /// Takes the same port that was given to Map.
    /// </summary>
    Task Unmap(int port, CancellationToken cancel);
}

/// <summary>
/// What is known about whether a port can be reached.
/// </summary>
public enum PortState
{
    /// <summary>Not settled yet.</summary>
    Trying,

    /// <summary>The port is open.</summary>
    Open,

    /// <summary>No way in was found.</summary>
    Failed,
}
