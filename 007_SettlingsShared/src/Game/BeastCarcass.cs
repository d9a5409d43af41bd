namespace Settlings.Shared.Game;

// Body remains (the Bone, the Tallow) — what a dead beast gives when butchered.
// Uniform across the family for now; a reason to diverge lands when a class dies differently.
// WorkTicks is how long the tanner works at a body.
public sealed record BeastCarcass( IReadOnlyList<Good> Gives, int WorkTicks );
