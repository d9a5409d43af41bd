using Settlings.Shared.Game;

namespace Settlings.Hosting;

/// <summary>
/// A computer-controlled seat in the mesh roster: its name and how well it plays.
/// </summary>
public sealed record RosterAi(string Name, AiLevel Level);
