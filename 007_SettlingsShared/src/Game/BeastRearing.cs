namespace Settlings.Shared.Game;

// Raising a beast: how a work run goes — its feed bill, its tick cost, and
// its grazing per tick.
public sealed record BeastRearing(IReadOnlyList<ValueTuple<Good, int>> Feed, int WorkTicks, int Grazes);
