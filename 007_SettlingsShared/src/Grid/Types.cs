/*
 * Holds the byte-backed enums for the hex grid: build rules, ground, directions, map shape,
 * movers, terrain, walking pace and wear.
 */
namespace Settlings.Shared.Grid;

public enum BuildRule : byte { None, Buildings, Mines }

public enum Ground : byte { Flat, SomeDigging, Steep }

/// <summary>
/// WorkAreas.Front turns a direction by adding steps to this value modulo HexDirections.Count, so
/// member order is turning order; East turned two steps is SouthWest.
/// </summary>
public enum HexDirection : byte { East, SouthEast, SouthWest, West, NorthWest, NorthEast }

public enum MapShape : byte { Slanted, Rows }

public enum Mover : byte { Walker, Boat, Beast }

public enum Terrain : byte
{
    Grass, Beach, Desert, Mountain, Swamp, Snow, Water, Steppe,
    Mud, Scree, Shallows, Meadow, RoughGrass, Cleared, Road,
    Path, Savanna, Flowers
}

[Flags]
public enum WalkPace : byte { Normal = 0, Swift = 1, Brisk = 2 }

public enum Wear : byte { None, Path, Road }
