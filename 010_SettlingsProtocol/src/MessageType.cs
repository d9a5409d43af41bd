namespace Settlings.Protocol;

/// <summary>The message types of the wire protocol.</summary>
/// <remarks>
/// Client to server: Hello, Command, SetSettings, SetReady, StartGame, SetFaction.
/// Server to client: Welcome, HandshakeRejected, CommandResult, TerrainChunk, TickFrame,
/// AltitudeChunk, LobbyState, FishChunk, Shadow.
/// </remarks>
public enum MessageType: byte {
    /// <summary>
    /// Client-to-server types start at 1 so a zero type byte matches no message.
    /// </summary>
    Hello = 1,
    Command = 2,
    SetSettings = 3,
    SetReady = 4,
    StartGame = 5,
    SetFaction = 6,

    /// <summary>
    /// Server-to-client types start at 64, keeping the two directions in separate ranges.
    /// </summary>
    Welcome = 64,
    HandshakeRejected = 65,
    CommandResult = 66,
    TerrainChunk = 67,
    TickFrame = 68,
    AltitudeChunk = 69,
    LobbyState = 70,
    FishChunk = 71,
    Shadow = 72,
}
