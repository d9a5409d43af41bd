/*
 * Holds the byte-sized enums for carried goods, map resources and rock sizes. Good.Log and
 * Resource.None are zero, so an unset field reads as them.
 */
namespace Settlings.Shared.Game;

public enum Good : byte
{
    Log, Plank, Stone,
    Hammer, Axe, Saw, Pickaxe, Scythe, FishingPole, Shovel,
    Grain, Flour, Water, Bread, Fish, Cattle, Meat,
    Coal, IronOre, GoldOre, Iron, Gold,
    Sword, Bow, Hide,
    Honey, Mead, MaresMilk, FermentedMilk,
    Snare, Horse, Sunflower, Oil, Goat, CookedMeat, FirePot
}

public enum Resource : byte { None, Tree, Rock, Grain, Fish, Water, Coal, Iron, Gold, Stone, Meadow, Game }

public enum RockSize : byte { Small, Large }
