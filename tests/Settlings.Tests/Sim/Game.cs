using System.Collections.Immutable;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;

namespace Settlings.Tests.Sim;

/// <summary>A generated two-player match driven one command a tick, as the server drives it.</summary>
internal sealed class Game
{
    public static readonly ScenarioSpec Spec = new(96, 96, 2, 7);

    private uint _sequence;

    public Game(ScenarioSpec? spec = null)
    {
        Scenario = Scenarios.Generate(spec ?? Spec);
        World = Scenario.World;
        Start = Scenario.StartTiles[0];
    }

    public Scenario Scenario { get; }
    public World World { get; }
    public HexCoord Start { get; }

    /// <summary>Runs one tick with one command of player 0's (or the player named) and returns its outcome.</summary>
    public CommandOutcome Run(Func<uint, PlayerCommand> command)
    {
        World.Step([command(_sequence++)]);
        return World.CommandResults[0].Outcome;
    }

    public void Steps(int ticks)
    {
        for (var i = 0; i < ticks; i++) World.Step();
    }

    /// <summary>Tiles out from the start, ring by ring.</summary>
    public IEnumerable<HexCoord> Around(int from = 3, int to = 40)
    {
        for (var ring = from; ring <= to; ring++)
            for (var dy = -ring; dy <= ring; dy++)
                for (var dx = -ring; dx <= ring; dx++)
                {
                    var tile = Start + new HexCoord(dx, dy);
                    if (HexCoord.Distance(Start, tile) == ring && World.Map.Contains(tile)) yield return tile;
                }
    }

    /// <summary>A finished building of player 0's on the first tile near the start that takes it.</summary>
    public Building Finished(BuildingType type)
    {
        foreach (var tile in Around())
            if (World.OwnerOf(tile) == 0 && World.TryPlaceBuilding(0, type, tile, out var id)) return World.Buildings[id];
        throw new InvalidOperationException($"No room for a {type}.");
    }

    /// <summary>The first tile near the start where player 0 may lay a site, found on a copy of the match.</summary>
    public HexCoord SiteFor(BuildingType type)
    {
        var copy = new Game(Scenario.Spec);
        return copy.Finished(type).Tile;
    }

    /// <summary>Player 0's settlers of a kind.</summary>
    public int[] Of(SettlerKind kind) =>
        [.. Enumerable.Range(0, World.SettlerCount).Where(id => World.GetSettler(id) is { Dead: false, Player: 0 } s && s.Kind == kind)];

    /// <summary>Water near the start, on the lake beside it.</summary>
    public HexCoord Water => Around(1).First(tile => WalkTiming.Sailable(World.Map[tile]));

    public static ScenarioSpec Allied => Spec with { Teams = [0, 0] };
}
