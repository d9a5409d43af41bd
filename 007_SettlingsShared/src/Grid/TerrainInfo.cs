/*
 * Describes one terrain kind's walk cost, building rule, growth rates and resources, and how it is
 * drawn.
 */
namespace Settlings.Shared.Grid;

public readonly record struct TerrainInfo(int WalkTicks, BuildRule Build, int TreeGrowthPercent, int CropGrowthPercent, bool StoneDeposits, bool WaterSource, bool Bees, ValueTuple<float, float, float> Color, int GrazingPercent = 0, bool Wears = true, bool Cosmetic = false, int RegrowTicks = 0, IReadOnlyList<string> Textures = null)
{
    /// <summary>
    /// Impassable terrain is marked by the sentinel value in WalkTicks.
    /// </summary>
    public bool IsPassable => WalkTicks != TerrainRules.Impassable;
}
