namespace Settlings.Protocol;

/// <summary>Why the server refused a handshake.</summary>
public enum RejectReason: byte {
    /// <summary>
    /// The byte is sent in HandshakeRejected, so existing values must stay fixed.
    /// </summary>
    VersionMismatch = 0,
    ServerFull = 1,
    InvalidName = 2,
    NameInUse = 3,
    SpectatorsFull = 4,
}
