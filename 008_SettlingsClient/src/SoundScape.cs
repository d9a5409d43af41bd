using System;
using System.Collections.Generic;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client;

/// <summary>One sound to play, by its name in sounds.json, and how loud.</summary>
public readonly record struct SoundCue(string Name, float Gain);

/// <summary>What the world sounds like around the ear: the happenings and the work strikes of an
/// interval of ticks, the bees at the hives, and the air (wind and birds). No engine here, so it
/// is the same in tests.</summary>
public static class SoundScape
{
	const float TicksPerSecond = 14f;

	/// <summary>Every cue the game plays: the happenings, the work strikes by animation, and the
	/// rest.</summary>
	public static readonly string[] Names =
	[
		"click", "refused", "bee", "wind", "birds",
		"placed", "finished", "captured", "hit", "shot", "died", "treefelled", "spell", "burning",
		"carted", "alarm", "won", "lost",
		"chop", "swing", "saw", "build", "hammer", "dig", "sow", "reap", "fish", "stir", "pickup",
		"cast", "slash", "ride-shoot",
	];

	/// <summary>The cues of the ticks after <paramref name="from"/> up to <paramref name="to"/>, into
	/// <paramref name="list"/> (emptied first): each happening heard within <paramref name="reach"/>
	/// tiles of the ear, and each worker there whose work animation starts a new round (a blow of
	/// the axe, a stroke of the saw). Animations last what <paramref name="figureSeconds"/> says,
	/// one second when there is no figure sheet. The player's own alarms and outcome are heard
	/// everywhere.</summary>
	public static void Collect(ClientWorld world, int from, int to, HexCoord ear, int reach,
		Func<string, float>? figureSeconds, List<SoundCue> list)
	{
		list.Clear();
		foreach (var heard in world.Happenings)
		{
			if (heard.Tick <= from || heard.Tick > to) continue;
			var name = heard.What.ToString().ToLowerInvariant();
			if (heard.What is ClientWorld.Happening.Alarm or ClientWorld.Happening.Won or ClientWorld.Happening.Lost)
			{
				if (heard.Player == world.PlayerId) list.Add(new SoundCue(name, 1));
				continue;
			}
			var gain = Near(heard.Tile, ear, reach);
			if (gain > 0) list.Add(new SoundCue(name, gain));
		}

		foreach (var settler in world.Settlers.Values)
		{
			if (settler.StateAt(to) != SettlerState.Working || !world.ShowsSettler(settler, to)) continue;
			var gain = Near(settler.TileAt(world.Map, to), ear, reach);
			if (gain <= 0) continue;
			var (animation, _) = FigureSheet.Motion(settler.Kind, settler.TaskAt(to), false, settler.Carrying != null, true);
			var seconds = figureSeconds?.Invoke(animation) ?? 0;
			if (seconds <= 0) seconds = 1;
			var (start, _) = settler.WorkTicks;
			// A round starts each time the seconds since the work began pass a whole number of
			// animation lengths.
			var before = MathF.Floor((Math.Max(from, start) - start) / TicksPerSecond / seconds);
			var now = MathF.Floor((to - start) / TicksPerSecond / seconds);
			if (now > before) list.Add(new SoundCue(animation, gain));
		}
	}

	/// <summary>The loudness of one bee at tick <paramref name="tick"/>: each finished hive within
	/// eight tiles buzzes on about one tick in twenty, picked by its id, the nearest one heard;
	/// only when zoomed in, from a zoom of 0.5 up to full at 1.</summary>
	public static float Bee(ClientWorld world, int tick, HexCoord ear, float zoom)
	{
		var close = Math.Clamp((zoom - 0.5f) / 0.5f, 0, 1);
		if (close <= 0) return 0;
		var gain = 0f;
		foreach (var building in world.Buildings.Values)
		{
			if (building.Type != BuildingType.Beehive || building.IsSite) continue;
			if ((uint)(building.Id * 73856093 ^ tick * 19349663) % 20 != 0) continue;
			gain = Math.Max(gain, Near(building.Tile, ear, 8) * 0.5f);
		}
		return gain * close;
	}

	/// <summary>The air's levels round the ear: wind by the share of open water, mountain and snow
	/// within six tiles, birds by the share of trees.</summary>
	public static (float Wind, float Birds) Air(ClientWorld world, HexCoord ear)
	{
		const int Radius = 6;
		int tiles = 0, open = 0, trees = 0;
		for (var dy = -Radius; dy <= Radius; dy++)
			for (var dx = -Radius; dx <= Radius; dx++)
			{
				var tile = new HexCoord(ear.X + dx, ear.Y + dy);
				if (HexCoord.Distance(tile, ear) > Radius || !world.Map.Contains(tile)) continue;
				tiles++;
				if (world.Map[tile] is Terrain.Water or Terrain.Mountain or Terrain.Snow) open++;
				if (world.Trees.ContainsKey(tile)) trees++;
			}
		if (tiles == 0) return default;
		return (0.2f + 0.8f * open / tiles, Math.Min(1, 2f * trees / tiles));
	}

	/// <summary>Full at the ear, falling off in a straight line to nothing past <paramref name="reach"/>.</summary>
	static float Near(HexCoord tile, HexCoord ear, int reach) =>
		Math.Max(0, 1 - HexCoord.Distance(tile, ear) / (reach + 1f));
}
