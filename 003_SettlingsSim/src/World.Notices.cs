using Settlings.Shared.Game;

namespace Settlings.Sim;

public sealed partial class World
{
	/// <summary>
	/// A relation change between players A and B, and the tick it happened.
	/// </summary>
	public readonly record struct Notice(int A, int B, Relation To, int Tick);

	/// <summary>A relation one player proposes to another.</summary>
	public readonly partial record struct Proposal(int From, int To, Relation Relation);
}
