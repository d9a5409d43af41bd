using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

/// <summary>The stone held in outcrops of bare rock.</summary>
public static class RockRules
{
    /// <summary>The fewest tons a large outcrop holds when first revealed.</summary>
    public const int MinLargeStone = 16;
    /// <summary>The most tons a large outcrop holds when first revealed.</summary>
    public const int MaxLargeStone = 28;
    /// <summary>The fewest tons a small outcrop holds when first revealed.</summary>
    public const int MinSmallStone = 3;
    /// <summary>The most tons a small outcrop holds when first revealed.</summary>
    public const int MaxSmallStone = 8;
    /// <summary>How many stages an outcrop's stone is shown in.</summary>
    public const int Stages = 4;

    /// <summary>The tiles an outcrop occupies: its own tile and two of its neighbours for a small one; the tile and all its six neighbours for a large one.</summary>
    public static IEnumerable<HexCoord> Footprint(RockSize size, HexCoord tile)
    {
        // The anchor tile comes first for both sizes.
        yield return tile;
        if (size == RockSize.Small)
        {
            // A small outcrop always takes the east and south-east neighbours, so its shape never
            // turns.
            yield return tile + HexDirections.Offset(HexDirection.East);
            yield return tile + HexDirections.Offset(HexDirection.SouthEast);
            yield break;
        }
        // Directions 0 to 5 are cast straight to HexDirection, which takes that enum to list all
        // six neighbours in those values.
        for (byte direction = 0; direction < HexDirections.Count; direction++) yield return tile + HexDirections.Offset((HexDirection)direction);
    }

    /// <summary>Which of the <see cref="Stages"/> an outcrop is at, by how much stone is left of how much at first: the more stone left, the higher the stage, 4 when full and 1 at the last ton; 0 when empty.</summary>
    public static int Stage(int stone, int initial) => stone <= 0 ? 0 : Math.Clamp((stone * Stages + initial - 1) / Math.Max(1, initial), 1, Stages);
}
