/*
 * Builds one TerrainInfo per terrain from the base game data when the class first loads. Helpers
 * then answer questions about a terrain by a direct array lookup. MinWalkTicks is computed once
 * from that same table.
 */
using Settlings.Shared.Game;

namespace Settlings.Shared.Grid;

// Derived properties keyed off terrain.
public static class TerrainRules
{
    public const int Impassable = -1;

    /// <summary>
    /// Lookups index this array by the terrain's byte value, so each terrain's value must equal its
    /// position in the enum's value list.
    /// </summary>
    private static readonly TerrainInfo[] Table = Enum.GetValues<Terrain>().Select(GameData.Base.Terrain).ToArray();

    /// <summary>
    /// Impassable entries are skipped, so the sentinel -1 never becomes the minimum.
    /// </summary>
    public static readonly int MinWalkTicks = Table.Where(t => t.IsPassable).Min(t => t.WalkTicks);

    public static IReadOnlyList<Terrain> All { get; } = Enum.GetValues<Terrain>();

    public static TerrainInfo Info(Terrain terrain) => Table[(byte)terrain];

    public static int WalkTicks(Terrain terrain) => Table[(byte)terrain].WalkTicks;

    public static bool IsPassable(Terrain terrain) => Table[(byte)terrain].IsPassable;

    public static bool CanBuild(Terrain terrain) => Table[(byte)terrain].Build == BuildRule.Buildings;

    public static bool CanGrowTrees(Terrain terrain) => Table[(byte)terrain].TreeGrowthPercent > 0;
    /// <summary>
    /// The growth percent scales the base time inversely: 300 grass ticks at 50 percent gives 300 *
    /// 100 / 50 = 600 ticks.
    /// </summary>
    public static int TreeGrowTicks(Terrain terrain, int grassTicks) => grassTicks * 100 / Table[(byte)terrain].TreeGrowthPercent;
}
