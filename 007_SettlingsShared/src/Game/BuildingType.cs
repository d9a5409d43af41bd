/*
 * Holds the enums for building size, construction stage, building type, map kind and game mode,
 * plus an interface for a post that may name a settler kind. Each enum except the interface is
 * stored in a byte, and its values follow declaration order starting at zero.
 */
using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

public enum BuildingSize : byte { Tile, Small, Medium, Large }

public enum BuildingStage : byte { Site, Finished }

/// <summary>
/// Storage is zero, so an unset BuildingType reads as Storage, and inserting a member shifts every
/// later value.
/// </summary>
public enum BuildingType : byte
{
    Storage,
    Woodcutter, Forester, Sawmill,
    ResidenceSmall, ResidenceMedium, ResidenceLarge,
    Stonecutter, Pile,
    SmallTower, LargeTower, Castle,
    GrainFarm, Mill, Waterworks, Bakery, Fisher,
    Ranch, Slaughterhouse,
    CoalMine, IronMine, GoldMine, StoneMine,
    IronSmelter, GoldSmelter,
    Toolsmith, Weaponsmith, Barracks,
    HorseRanch, HorseButcher,
    Beehive, Brewery,
    MilkingYard, Fermentery,
    ForestTemple, SteppeTemple, LargeTemple,
    TradePost,
    Storehouse,
    Stables,
    HunterHut,
    Dock,
    GoatRanch, GoatButcher, SunflowerFarm, OilPress, FireTemple, FirePit, Watchtower
}

public enum MapKind : byte { Open, Continent, Islands, Archipelago }

public enum GameMode : byte { Free, Conquest, Economy }

public interface IPost
{
    public SettlerKind? Kind { get; }
}
