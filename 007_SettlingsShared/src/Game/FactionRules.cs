using System.Collections.Frozen;

namespace Settlings.Shared.Game;

/// <summary>
/// The rules that differ per faction, read from the peoples of the game data: what a faction
/// is called, what its buildings cost and take to build, what it can make and build, its
/// spells and its starting stock.
/// </summary>
public static class FactionRules
{
    /// <summary>What a faction is called.</summary>
    public static string Name(Faction faction) => GameData.Base.People(faction).Name;

    /// <summary>What a build site takes. A faction that exchanges planks for stone, or stone
    /// for hides, pays in those instead: planks first, then the stone.</summary>
    public static BuildingCost Cost(BuildingType type, Faction faction)
    {
        // The exchange is worked on the base cost, so a faction with no exchange pays exactly
        // that.
        BuildingCost cost = BuildingRules.Cost(type);
        PeopleInfo info = GameData.Base.People(faction);
        // Timber becomes stone first, so stone can become hides: a chain walked once, in the
        // order the stone was won.
        if (info.TimberToStone == 0 && info.StoneToHides == 0)
            return cost;
        // Integer division drops any remainder, which stays as planks. For example, 6 planks at 3
        // per stone give 2 stones and leave 4 planks.
        int stones = info.TimberToStone > 0 ? cost.Planks / info.TimberToStone : 0;
        int planks = cost.Planks - stones;
        // Stone won from timber joins the base stone before the hide exchange, so the two
        // exchanges chain. For example, 2 base stone plus 2 won is 4, and at 2 per hide that is 2
        // hides, for a cost of (4, 2, 2).
        int total = cost.Stone + stones;
        int hides = info.StoneToHides > 0 ? total / info.StoneToHides : 0;
        // The stone paid is what is left after the hides are taken out. The total of goods can
        // only shrink or stay the same.
        return new BuildingCost(planks, total - hides, hides);
    }

    /// <summary>How many ticks of work a build takes: the production's work, scaled by the
    /// faction's own work time where it has one.</summary>
    public static int WorkTicks(BuildingType type, Faction faction)
    {
        int baseWork = ProductionRules.For(type).WorkTicks;
        // The base work is multiplied before it is divided, so the scale keeps its precision. For
        // example, 100 ticks at 3/2 is 150 ticks, and any remainder is dropped.
        return GameData.Base.People(faction).WorkTime.TryGetValue(type, out (int Num, int Den) scale)
            ? baseWork * scale.Num / scale.Den
            : baseWork;
    }

    /// <summary>Whether a faction can make a good at all.</summary>
    public static bool CanMake(Good good, Faction faction) => !GameData.Base.People(faction).CannotMake.Contains(good);

    /// <summary>What a faction's sages can do. Empty where none of them can.</summary>
    public static IReadOnlyList<Spell> Spells(Faction faction) => GameData.Base.People(faction).Spells;

    /// <summary>What a faction pays its sages with.</summary>
    public static Good ManaGood(Faction faction) => GameData.Base.People(faction).ManaGood;

    /// <summary>Whether a faction can raise a building: the base's buildings are every faction's,
    /// and each faction's own buildings only its own.</summary>
    public static bool CanBuild(BuildingType type, Faction faction)
    {
        // An undefined faction value raises nothing.
        if (!Enum.IsDefined(faction))
            return false;
        // A type is barred only when another faction lists it, as its own or as also buildable.
        // The asking faction's own lists never bar it.
        foreach (Faction other in All)
            if (other != faction &&
                (GameData.Base.People(other).Buildings.Contains(type) || GameData.Base.People(other).Also.Contains(type)))
                return false;
        return true;
    }

    /// <summary>The faction's own building in the slot where any faction lists `type`; a type
    /// no faction lists is the base's building and stays as it is.</summary>
    public static BuildingType Own(BuildingType type, Faction faction)
    {
        foreach (Faction other in All)
        {
            // The first faction in enum order that lists the type gives the slot. That slot is
            // read from the asking faction's list, so the faction lists are taken to line up slot
            // by slot.
            int slot = Array.IndexOf(GameData.Base.People(other).Buildings, type);
            if (slot >= 0)
                return GameData.Base.People(faction).Buildings[slot];
        }
        return type;
    }

    /// <summary>Whether a building is one of that people's own, a home only it raises.</summary>
    public static bool IsOwnHome(BuildingType type, Faction faction) =>
        GameData.Base.People(faction).Buildings.Contains(type);

    /// <summary>What a faction stores at the start, on top of the base's stock.</summary>
    public static IReadOnlyList<(Good Good, int Count)> ExtraStartingStock(Faction faction) =>
        GameData.Base.People(faction).StartingStock;

    /// <summary>Every faction.</summary>
    public static IReadOnlyList<Faction> All { get; } = Enum.GetValues<Faction>();
}
