using Settlings.Shared.Game;

namespace Settlings.Sim;

/// <summary>
/// Counters for reports. None of this feeds back into the simulation.
/// </summary>
public sealed class SimStats
{
    /// <summary>
    /// Indexed by Good's value. A good numbered 36 or higher would throw here, because AddProduced
    /// does not check the bound.
    /// </summary>
    private readonly long[] _produced = new long[Rules.GoodCount];
    private readonly long[] _expandedByTask = new long[64];
    private readonly long[] _requestsByTask = new long[64];
    private readonly long[] _stepsByTask = new long[64];

    public long PathRequests { get; internal set; }

    public long PathFailures { get; internal set; }

    public long DigWaits { get; internal set; }

    public long TilesExpanded { get; internal set; }

    public long PathSteps { get; internal set; }

    /// <summary>
    /// What one kind of walk cost: the hexes the search looked at for it, its queries, and the
    /// steps its answers came to.
    /// </summary>
    public (long Expanded, long Requests, long Steps) ByTask(SettlerTask task) =>
        (_expandedByTask[(int)task], _requestsByTask[(int)task], _stepsByTask[(int)task]);

    internal void AddSteps(SettlerTask task, int steps)
    {
        PathSteps += steps;
        // A task numbered past the array still adds to the total steps but has no entry of its
        // own.
        if ((int)task < _stepsByTask.Length) _stepsByTask[(int)task] += steps;
    }

    internal void AddSearch(SettlerTask task, long expanded)
    {
        // A task out of range is left out of the per-task counts. The totals kept elsewhere are
        // not touched here.
        if ((int)task < _expandedByTask.Length)
        {
            _expandedByTask[(int)task] += expanded;
            _requestsByTask[(int)task]++;
        }
    }

    /// <summary>How many items of a good have been produced.</summary>
    public long Produced(Good good) => _produced[(int)good];

    internal void AddProduced(Good good) => _produced[(int)good]++;
}
