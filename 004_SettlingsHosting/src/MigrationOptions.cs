namespace Settlings.Hosting;

/// <summary>
/// How the mesh's self-healing heartbeat behaves. Every peer runs this whether
/// it started as a host or as a joiner.
/// </summary>
public sealed record MigrationOptions
{
    /// <summary>How often a peer with a link up re-announces it. Twenty times a second.</summary>
    public int RosterIntervalMs { get; init; } = 50;

    /// <summary>
    /// How long a link to the host may be down before the host is declared
    /// unlinked and the election may run. Slow enough that no ordinary packet gap can trip it.
    /// </summary>
    public int LostAfterMs { get; init; } = 5000;

    /// <summary>
    /// How long after losing the host a peer offers anyone who will have it.
    /// </summary>
    public int OfferAfterMs { get; init; } = 15000;

    /// <summary>How often one's own ballot is broadcast while seeking.</summary>
    public int VoteIntervalMs { get; init; } = 500;

    /// <summary>A fetch in flight that gets this long to answer before a retry or a give-up.</summary>
    public int FetchTimeoutMs { get; init; } = 3000;

    /// <summary>
    /// How often the establishment mediation pings the human seats to dial the
    /// host again.
    /// </summary>
    public int RepunchIntervalMs { get; init; } = 2000;

    /// <summary>
    /// How long a recorded peer is remembered before it is forgotten. A peer gone
    /// longer than this is not expected back: a restart reconnects within seconds,
    /// an abandoned client never again.
    /// </summary>
    public int ForgetAfterMs { get; init; } = 60_000;
}
