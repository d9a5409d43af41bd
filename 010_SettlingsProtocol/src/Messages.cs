using System.Linq;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Protocol;

/// <summary>Base for messages a client sends to the server.</summary>
public abstract record ClientMessage;

/// <summary>First message after connecting. <see cref="Role"/> selects the connection type,
/// <see cref="ResumeToken"/> and <see cref="ShadowFrom"/> default to 0 and -1.</summary>
public sealed record HelloMessage(
    ushort ProtocolVersion,
    string PlayerName,
    ClientRole Role = ClientRole.Player,
    ulong ResumeToken = 0,
    long ShadowFrom = -1) : ClientMessage;

/// <summary>A player action against a grid tile, tagged with a per-connection sequence number.
/// <see cref="Ids"/> optionally carries the ids the order refers to.</summary>
public sealed record CommandMessage(
    uint Sequence,
    CommandKind Kind,
    HexCoord Tile,
    BuildingType BuildingType,
    int Count,
    int[]? Ids = null) : ClientMessage
{
    /// <summary>The chosen settler ids, or empty when not applicable.</summary>
    public int[] SettlerIds => Ids ?? [];
}

/// <summary>Replaces the match settings.</summary>
public sealed record SetSettingsMessage(GameSettings Settings) : ClientMessage;

/// <summary>Marks this client as ready or not ready.</summary>
public sealed record SetReadyMessage(bool Ready) : ClientMessage;

/// <summary>Asks the server to start the match.</summary>
public sealed record StartGameMessage : ClientMessage;

/// <summary>Picks this client's seat in the lobby.</summary>
public sealed record SetFactionMessage(Faction Faction) : ClientMessage;

/// <summary>Base for messages the server sends to clients.</summary>
public abstract record ServerMessage;

/// <summary>One lobby seat: the player holding it and whether they are ready.</summary>
public readonly record struct LobbySeat(string Name, bool Ready);

/// <summary>Lobby snapshot: the settings, this client's slot, the host's slot and the seats.</summary>
public sealed record LobbyStateMessage(
    GameSettings Settings,
    int YourSlot,
    int HostSlot,
    System.Collections.Immutable.ImmutableArray<LobbySeat> Seats) : ServerMessage
{
    /// <summary>
    /// ImmutableArray compares by reference under ==, so the record's generated equality would
    /// treat two snapshots with the same seats as different; comparing Seats element by element
    /// makes equal snapshots equal. SequenceEqual on a default (uninitialized) array throws, so
    /// Seats is expected to be initialized.
    /// </summary>
    public bool Equals(LobbyStateMessage? other) =>
        other is not null
        && Settings == other.Settings
        && YourSlot == other.YourSlot
        && HostSlot == other.HostSlot
        && Seats.SequenceEqual(other.Seats);

    /// <summary>
    /// Seats is left out of the hash so that equal snapshots always hash alike, since its own hash
    /// is per instance; snapshots differing only in seats share a hash and are told apart by
    /// Equals.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(Settings, YourSlot, HostSlot);
}
