/*
 * Lists the settler kinds, their three coarse states and the finer task a settler is carrying out.
 * Each is stored in a byte and starts at zero.
 */
namespace Settlings.Shared.Game;

public enum SettlerKind : byte
{
    Carrier, Woodcutter, Forester, Sawyer, Builder, Stonecutter,
    Farmer, Miller, Waterworker, Baker, Fisher, Rancher, Butcher,
    Miner, Smelter, Toolsmith, Geologist, Digger,
    Swordsman, Bowman, Weaponsmith,
    Beekeeper, Brewer, Milker, Fermenter,
    TempleServant, Priest, Trapper, HorseArcher, Scout,
    Trader, CaravanSwordsman, CaravanArcher, Pioneer,
    Deer, Hunter, Ferry, CargoBoat, Warship,
    OilPresser, Cook, NaphthaThrower, Phantom, Lookout
}

public enum SettlerState : byte { Idle, Walking, Working }

/// <summary>
/// None is zero and the default. Many tasks come in pairs, with the walk-to step listed just before
/// its act, such as ToSite then Build.
/// </summary>
public enum SettlerTask : byte
{
    None,
    ToResource, Gather, CarryHome,
    ToPlantSite, Plant,
    ToHome, Produce, ToTool,
    ToSurvey, Survey,
    ToPickup, ToDropoff,
    ToSite, Build,
    ToDig, Dig,
    ToBarracks, ToGarrison, ToPosition, ToFight, Fight, ToAssault, Garrisoned, ToOwnLand,
    ToCast, Cast,
    ToScout, ScoutLook, ScoutHome,
    ToTrade, TradeHome, TradeWait, Escort,
    ToGuardPost, StepOut, ToShovel, ToStake, Stake,
    Graze, Wander,
    ToHunt, Aim, ToKill,
    Sail, ToDock, ToLoad, Ship, ToFerry, Aboard,
    Rest, MakeWay, Outpost
}
