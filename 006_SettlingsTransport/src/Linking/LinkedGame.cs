namespace Settlings.Transport.Linking;

/// <summary>One game somebody is hosting, as far as the service has been told: where to connect,
/// which transport, and whether a password is needed.</summary>
public sealed record LinkedGame(string Address, int Port, string Transport, string Version, string Pin, string Name)
{
    /// <summary>The address and port as the connect box takes them.</summary>
    public string ConnectString
    {
        get
        {
            // An IPv6 address is put in brackets so the colon before the port is not read as part
            // of it, e.g. [fe80::1]:7777.
            string host = Address.Contains(':') ? "[" + Address + "]" : Address;
            // Plain UDP is the default and gets no scheme prefix.
            return Transport == "udp" ? $"{host}:{Port}" : $"{Transport}://{host}:{Port}";
        }
    }
}

/// <summary>Why a code could not be worked with — the answer in words the player can act on.</summary>
public sealed class LinkException : Exception
{
    public LinkException(string message, Exception? inner = null) : base(message, inner) { }
}
