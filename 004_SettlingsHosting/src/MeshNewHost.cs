namespace Settlings.Hosting;

/// <summary>
/// The elected peer tells everyone who leads the next epoch. This is the whole
/// hand-off, and it is deliberately small.
/// </summary>
public sealed record MeshNewHost(int Epoch, string Name) : MeshMessage;
