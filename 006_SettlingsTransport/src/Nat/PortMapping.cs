using System.Net;

namespace Settlings.Transport.Nat;

/// <summary>What a router agreed to: the address it is reached at from outside (null when it
/// didn't say), the public port, and how long the forward lasts (zero: for good).</summary>
public sealed record PortMapping(IPAddress? Address, int Port, TimeSpan Lease);

/// <summary>Why a port could not be forwarded, in words that finish "the router didn't open the
/// port: …".</summary>
public sealed class PortForwardException : Exception
{
    public PortForwardException(string message, Exception? inner = null) : base(message, inner) { }
}
