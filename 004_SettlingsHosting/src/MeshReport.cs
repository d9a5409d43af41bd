using System.Collections.Immutable;
using System.Linq;

namespace Settlings.Hosting;

/// <summary>
/// A peer's judgement of the host's record, sent to the whole mesh. Two peers
/// that cannot reach each other still receive each other's reports through the
/// host, so an election is decided by peers — including ones the electing peer
/// has no connection to — rather than by any single peer's opinion of the host.
/// </summary>
/// <param name="Problem">
/// What is wrong with the host's record, in text a human can read — present
/// exactly when <see cref="Fit"/> is false. Surfacing why an election happened,
/// rather than only that one did, is what turns a mysterious demotion into
/// something a player can fix. Defaulted, so an old sender still decodes.
/// </param>
public sealed record MeshReport(
    int Epoch,
    bool Fit,
    ImmutableArray<string> Linked,
    string Problem = ""
) : MeshMessage
{
    /// <summary>
    /// Problem takes part in equality, so two unfit reports with different explanations count as
    /// different reports. Linked is compared element by element, so the order of the names matters.
    /// </summary>
    public bool Equals(MeshReport? other) =>
        other is not null
        && Epoch == other.Epoch
        && Fit == other.Fit
        && Problem == other.Problem
        && Linked.SequenceEqual(other.Linked);

    /// <summary>
    /// Problem and the Linked names are left out of the hash. Reports that are equal still hash
    /// alike, because they share Epoch, Fit and the Linked count.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Epoch, Fit, Linked.Length);
}
