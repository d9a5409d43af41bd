using System.Collections.Generic;
using System.Linq;
using Settlings.Client.Core;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// <summary>One of the player's buildings standing still, why, and the why in words.</summary>
public readonly record struct Bottleneck(ClientBuilding Building, BottleneckKind Kind, string Detail);

/// <summary>
/// What is standing still in the player's village: stopped workplaces, workplaces with no worker
/// (and whether for want of a tool), and the problem each worker reports.
/// </summary>
public static class Bottlenecks
{
    /// <summary>The player's finished workplaces that stand still, by id.</summary>
    public static IEnumerable<Bottleneck> Find(ClientWorld world)
    {
        foreach (var building in world.Buildings.Values.OrderBy(b => b.Id))
        {
            if (building.Player != world.PlayerId || building.IsSite || ProductionRules.For(building.Type) is not { } recipe)
                continue;
            if (building.Stopped)
                yield return new Bottleneck(building, BottleneckKind.Stopped, "stopped");
            else if (!world.Settlers.Values.Any(s => s.Home == building.Id && !MilitaryRules.IsGuard(s.Kind)))
                yield return building.WaitingForTool
                    ? new Bottleneck(building, BottleneckKind.NoTool, $"no worker: needs a {recipe.Tool} and there's none in stock")
                    : new Bottleneck(building, BottleneckKind.NoWorker, "no worker yet: waiting for a free carrier");
            else if (building.Problem != WorkProblem.None)
                yield return building.Problem switch
                {
                    WorkProblem.MissingInputs => new Bottleneck(building, BottleneckKind.MissingInputs, "waiting for its inputs"),
                    WorkProblem.OutputFull => new Bottleneck(building, BottleneckKind.OutputFull, "its output is full and nobody carries it away"),
                    WorkProblem.NothingInReach => new Bottleneck(building, BottleneckKind.NothingInReach, "nothing to work within reach"),
                    WorkProblem.NoFood => new Bottleneck(building, BottleneckKind.NoFood, "no food for the worker"),
                    WorkProblem.NoOrders => new Bottleneck(building, BottleneckKind.NoOrders, "no orders queued"),
                    _ => new Bottleneck(building, BottleneckKind.NoPartnerPost, "no partner's trade post to trade with"),
                };
        }
    }
}
