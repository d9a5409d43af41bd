using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

// Those that start wild — when, where, and how many to a start.
// Terrains is where they occur; TilesPerHerd is how sparse their herds are; StartDistance is how far first from the settlement.
public sealed record BeastSpawn( IReadOnlySet<Terrain> Terrains, int TilesPerHerd, int StartDistance );
