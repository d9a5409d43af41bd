/*
 * Holds a fixed two-flag table, true then false, named PriorityFirst.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

public sealed partial class World
{
	private static readonly bool[] PriorityFirst = [true, false];
}
