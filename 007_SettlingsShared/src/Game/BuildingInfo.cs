using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

/// <summary>What a building is: its size, its cost, the land it claims, who lives in it,
/// its garrison and what it produces.</summary>
public sealed record BuildingInfo(BuildingSize Size, BuildingCost Cost, int Claim, int Residents, (int Attack, int Defence) Garrison, Recipe? Recipe);

/// <summary>A unit's hit points and damage per rank, and how far it reaches.</summary>
public sealed record UnitInfo(int[] Hp, int[] Damage, int Reach);

/// <summary>What a good is worth, what kinds it counts as, and what it turns into when eaten.</summary>
/// <param name="Value">How much it is worth.</param>
public sealed record GoodInfo(int Value, bool Tool, bool Food, bool Material, bool Weapon, Good? EatenAs = null);

/// <summary>What walking on paths and roads costs, and how long a path takes to fade.</summary>
/// <param name="FadeTicks">How long a path lasts, in ticks.</param>
public sealed record PathInfo(int PathWalkTicks, int PathSteps, int RoadWalkTicks, int RoadSteps, int FadeTicks);
