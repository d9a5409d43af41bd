namespace Settlings.Hosting;

/// <summary>
/// One ballot. Carries the candidate's log head so every peer can tell which
/// ballots are comparable.
/// </summary>
public sealed record MeshVote(int Epoch, string Candidate, int Tick, long Length) : MeshMessage;
