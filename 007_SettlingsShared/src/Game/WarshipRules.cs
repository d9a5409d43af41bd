namespace Settlings.Shared.Game;

/// <summary>The numbers for boats: warships, ferries and cargo boats.</summary>
public static class WarshipRules
{
    /// <summary>The material a warship's catapult loads and fires.</summary>
    public const Good Ammunition = Good.Stone;

    /// <summary>How much of the ammunition a warship's catapult holds at once.</summary>
    public const int MaxAmmunition = 12;

    /// <summary>How many bowmen a warship can hold, at most.</summary>
    public const int MaxBowmen = 6;
    /// <summary>How far off a warship's shots reach.</summary>
    public const int ShotReach = 10;

    /// <summary>How much damage each shot does.</summary>
    public const int ShotDamage = 15;

    /// <summary>How many ticks a warship spends on a shot.</summary>
    public const int ShotTicks = 42;

    /// <summary>How close a carrier must be to a warship's tile to load or unload there.</summary>
    public const int LoadReach = 2;

    /// <summary>
    /// A fixed count a dock keeps.
    /// </summary>
    public const int DockKeeps = 8;

    /// <summary>How long loading or unloading a boat takes.</summary>
    public const int LoadTicks = 14;
    /// <summary>How far, in hexes, a warship's orders reach.</summary>
    public const int OrderReach = 24;

    /// <summary>How many hit points a boat has.</summary>
    public static int Hp(SettlerKind boat) => boat switch
    {
        SettlerKind.Warship => 150,
        SettlerKind.Ferry => 60,
        SettlerKind.CargoBoat => 40,
        _ => 0,
    };

    /// <summary>How far off a warship fires: its shot reach when it has ammunition, or a bowman's reach when it carries bowmen, whichever is farther.</summary>
    public static int Reach(int ammunition, int bowmen) => Math.Max(ammunition > 0 ? ShotReach : 0, bowmen > 0 ? MilitaryRules.Reach(SettlerKind.Bowman) : 0);
}
