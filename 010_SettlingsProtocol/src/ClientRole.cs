namespace Settlings.Protocol;

/// <summary>
/// What the connecting client wants from the session. A player is a member of the match; a
/// spectator watches it.
/// </summary>
public enum ClientRole: byte {
    /// <summary>
    /// Values are sent as a single byte, so renumbering breaks peers built from the other side.
    /// </summary>
    Player = 0,
    Spectator = 1,
}
