namespace Settlings.Hosting;

/// <summary>
/// A request for the log from some offset.
/// </summary>
public sealed record MeshFetch(long From) : MeshMessage;
