using System;

namespace Settlings.Shared.Grid;

// A hex position, measured as a column and a row along two slanted axes. It holds no picture
// geometry, so the same position can be drawn however the map is shown.
public readonly record struct HexCoord(int X, int Y) {
	/// <summary>How many sixth turns bring a position back round to where it started</summary>
	public const int Turns = HexDirections.Count;

	public static HexCoord operator +(HexCoord a, HexCoord b) => new(a.X + b.X, a.Y + b.Y);
	public static HexCoord operator -(HexCoord a, HexCoord b) => new(a.X - b.X, a.Y - b.Y);

	/// <summary>The hex next to this one in a given direction.</summary>
	public HexCoord Neighbor(HexDirection direction) => this + direction.Offset();

	/// <summary>This position turned about the origin by a number of sixth turns, the count given
	/// either sign and any multiple of six bringing it back round.</summary>
	public HexCoord Turned(int turns) {
		// each sixth of a turn sends (x, y) to (x - y, x)
		(int x, int y) = (X, Y);
		// C#'s remainder keeps the sign of the count, so adding six and taking the remainder again
		// brings any count into 0..5; -1 becomes 5 and 13 becomes 1.
		turns = (turns % Turns + Turns) % Turns;
		// One sixth turn takes (1, 0) to (1, 1) and then to (0, 1), so each step moves a
		// direction's offset on to the next one in All.
		while (turns > 0) { (x, y) = (x - y, x); turns--; }
		return new HexCoord(x, y);
	}

	/// <summary>The fewest steps from this position to another.</summary>
	public int DistanceTo(HexCoord other) => Distance(this, other);

	/// <summary>The fewest hexes one position is from another.</summary>
	public static int Distance(HexCoord a, HexCoord b) {
		// From (0, 0) to (2, 1) takes two steps; from (0, 0) to (2, -1) takes three.
		int dx = b.X - a.X, dy = b.Y - a.Y;
		// where both counts share a sign a diagonal step covers one of each, so the larger decides;
		// where the signs differ every step covers only one of them, so they add up
		return dx >= 0 == dy >= 0 ? Math.Max(Math.Abs(dx), Math.Abs(dy)) : Math.Abs(dx) + Math.Abs(dy);
	}
}

public static class HexDirections {
	/// <summary>How many directions a hex points</summary>
	public const int Count = 6;
	/// <summary>
	/// Indexed by the direction's value, so this order must follow the enum, and Opposite relies on
	/// each offset's reverse sitting three places on.
	/// </summary>
	private static readonly HexCoord[] Offsets = [new(1, 0), new(1, 1), new(0, 1), new(-1, 0), new(-1, -1), new(0, -1)];
	private static readonly HexDirection[] AllDirections = [HexDirection.East, HexDirection.SouthEast, HexDirection.SouthWest, HexDirection.West, HexDirection.NorthWest, HexDirection.NorthEast];

	/// <summary>Every direction a hex points, in turn.</summary>
	public static ReadOnlySpan<HexDirection> All => AllDirections;

	/// <summary>How far one step in a direction moves a position.</summary>
	public static HexCoord Offset(this HexDirection direction) => Offsets[(int)direction];

	/// <summary>The direction pointing back the way it came.</summary>
	public static HexDirection Opposite(this HexDirection direction)
		=> (HexDirection)(((byte)direction + Count / 2) % Count);
}
