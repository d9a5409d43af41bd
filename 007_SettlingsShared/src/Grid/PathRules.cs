using System;
using Settlings.Shared.Game;

namespace Settlings.Shared.Grid;

/// <summary>
/// How worn ground behaves: how long a worn tile takes to cross, how many steps wear it further,
/// how soon it fades and what it looks like.
/// </summary>
public static class PathRules {
	/// <summary>How long crossing a tile takes for a Path or a Road respectively</summary>
	public static int WalkTicks(Wear wear) => wear switch {
		Wear.Path => Info.PathWalkTicks,
		Wear.Road => Info.RoadWalkTicks,
		_ => throw new ArgumentOutOfRangeException(nameof(wear)),
	};
	/// <summary>How many steps along a tile of a given wear take it one rank further</summary>
	public static int Steps(Wear wear) => wear switch {
		Wear.None => 0,
		Wear.Path => Info.PathSteps,
		Wear.Road => Info.RoadSteps,
		_ => throw new ArgumentOutOfRangeException(nameof(wear)),
	};
	/// <summary>Ticks a worn tile waits with nothing stepping along it before its wear drops back a
	/// rank</summary>
	public static int FadeTicks => Info.FadeTicks;

	/// <summary>The terrain a worn tile is drawn and walked as, or none for none</summary>
	public static Terrain? Look(Wear wear) => wear switch {
		Wear.Path => Terrain.Path,
		Wear.Road => Terrain.Road,
		_ => null,
	};

	/// <summary>
	/// Every figure comes from the base game data's path settings, read once when the class is
	/// first used. A tile with no wear has no walking time, and asking WalkTicks for one throws.
	/// </summary>
	private static readonly PathInfo Info = GameData.Base.Paths;
}
