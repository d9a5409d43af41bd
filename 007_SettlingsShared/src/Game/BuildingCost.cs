/*
 * Holds a building's material cost, sums its three materials, and looks up one good's amount, zero
 * otherwise.
 */
namespace Settlings.Shared.Game;

// What a building costs, in materials.
public readonly record struct BuildingCost(int Planks, int Stone, int Hides = 0)
{
    public int Total => Planks + Stone + Hides;

    public int Of(Good good) => good switch
    {
        Good.Plank => Planks,
        Good.Stone => Stone,
        Good.Hide => Hides,
        _ => 0,
    };
}
