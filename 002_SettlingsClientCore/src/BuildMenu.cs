using System;
using System.Collections.Generic;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>What the build menu offers, laid out and costed for one faction.</summary>
public static class BuildMenu
{
    /// <summary>What the player holds in goods across their own finished storehouses
    /// and flags — the menu dims what he cannot pay for with it.</summary>
    public static int[] Stock(ClientWorld world)
    {
        // Sized to the length of a building's input array, so every good index a building can
        // report has a slot here.
        var stock = new int[Goods.Count];
        foreach (var building in world.Buildings.Values)
        {
            // Construction sites and other players' buildings are skipped; only finished
            // storehouses and flags of this player add to the stock.
            if (building.Player != world.PlayerId || building.IsSite || building.Type is not (BuildingType.Storage or BuildingType.Pile))
                continue;
            for (var j = 0; j < stock.Length; j++)
                stock[j] += building.Input((Good)j);
        }
        return stock;
    }

    /// <summary>One offer: the faction's own variant of the building, its cost, and
    /// whether the stock pays for it.</summary>
    public static (BuildingType Type, BuildingCost Cost, bool Affordable) Entry(ClientWorld world, BuildingType shared, int[] stock)
    {
        // The menu lists shared types, but cost and placement use the faction's own variant.
        var type = FactionRules.Own(shared, world.Faction);
        var cost = world.CostOf(type);
        return (type, cost, Affordable(cost, stock));
    }

    /// <summary>Whether the stock holds all of what building costs.</summary>
    public static bool Affordable(BuildingCost cost, int[] stock) =>
        stock[(int)Good.Plank] >= cost.Planks && stock[(int)Good.Stone] >= cost.Stone && stock[(int)Good.Hide] >= cost.Hides;

    /// <summary>
    /// Empty parts are left out; a building costing nothing at all reads "free". Example: 2 planks
    /// and 1 hide give "2 planks, 1 hide".
    /// </summary>
    public static string CostText(BuildingCost cost)
    {
        var parts = new List<string>();
        if (cost.Planks > 0) parts.Add(cost.Planks == 1 ? "1 plank" : $"{cost.Planks} planks");
        if (cost.Stone > 0) parts.Add($"{cost.Stone} stone");
        if (cost.Hides > 0) parts.Add(cost.Hides == 1 ? "1 hide" : $"{cost.Hides} hides");
        return parts.Count > 0 ? string.Join(", ", parts) : "free";
    }
}
