using System.Collections.Generic;
using System.Linq;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client;

/// <summary>
/// What the building panel's attack sends: the soldiers of the player's own garrisons whose
/// land reaches the target's.
/// </summary>
public static class AttackForce
{
    /// <summary>Whether the building can be attacked: a finished military building of a player
    /// this one is at war with.</summary>
    public static bool CanAttack(ClientWorld world, ClientBuilding building) =>
        !world.IsSpectator && building.Player != world.PlayerId && !building.IsSite
        && MilitaryRules.IsMilitary(building.Type) && world.AtWar(world.PlayerId, building.Player);

    /// <summary>The soldiers in reach of the target, nearest garrison first: those at their post
    /// in the player's military buildings whose claim touches the target's, all but one of each
    /// garrison, since the last man never leaves.</summary>
    public static IReadOnlyList<int> Available(ClientWorld world, ClientBuilding target)
    {
        var chosen = new List<int>();
        var homes = world.Buildings.Values
            .Where(b => b.Player == world.PlayerId && !b.IsSite && MilitaryRules.IsMilitary(b.Type)
                && HexCoord.Distance(b.Tile, target.Tile) <= BuildingRules.ClaimRadius(b.Type) + BuildingRules.ClaimRadius(target.Type))
            .OrderBy(b => HexCoord.Distance(b.Tile, target.Tile)).ThenBy(b => b.Id);
        foreach (var home in homes)
            chosen.AddRange(world.Settlers.Values
                .Where(s => s.Home == home.Id && MilitaryRules.IsSoldier(s.Kind)
                    && s.TaskAt(world.Tick) == SettlerTask.Garrisoned)
                .Select(s => s.Id).Order().Skip(1));
        return chosen;
    }
}
