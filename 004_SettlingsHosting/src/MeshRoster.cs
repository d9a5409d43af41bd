using System.Collections.Immutable;
using System.Linq;

namespace Settlings.Hosting;

/// <summary>
/// Everything the mesh needs to be reconstructed elsewhere: who is in, which
/// seat each one occupies, and the game they are in.
/// </summary>
public sealed record MeshRoster(
    ulong GameId,
    int Epoch,
    ImmutableArray<RosterPlayer> Players,
    ImmutableArray<RosterAi> Ais
) : MeshMessage
{
    /// <summary>
    /// A record's generated equality compares ImmutableArray fields as values, which equal only
    /// when they share one backing array, so two rosters built separately would never match without
    /// comparing the seats element by element.
    /// </summary>
    public bool Equals(MeshRoster? other) =>
        other is not null
        && GameId == other.GameId
        && Epoch == other.Epoch
        && Players.SequenceEqual(other.Players)
        && Ais.SequenceEqual(other.Ais);

    /// <summary>
    /// Hashes only the count of players and not their contents, so rosters that are equal by
    /// element always share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(GameId, Epoch, Players.Length);
}
