/*
 * Exercises the simulation end to end: start layout, altitude generation, obstacle exits, settler
 * work, expeditions and replay recording. Most tests build a Game, issue commands through it, then
 * step the world for a bounded number of ticks until a condition holds before asserting on the
 * resulting state. The two replay tests share Record, which steps a fresh game 400 ticks with two
 * scripted commands and returns the stream together with the final hash and tick for playback to
 * match.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;
using Settlings.Sim.Pathfinding;
using Settlings.Sim.Replays;
using static Settlings.Sim.PlayerCommand;

namespace Settlings.Tests.Sim;

public class WorldTests
{
    [Fact]
    public void GeneratedMapStartsEachPlayerOnOwnLand()
    {
        var game = new Game();
        Assert.Equal(2, game.Scenario.StartTiles.Count);
        for (var player = 0; player < 2; player++)
        {
            var start = game.Scenario.StartTiles[player];
            // For each player, the start tile must hold that player's castle, be owned by that
            // player and come with some planks in stock.
            Assert.Contains(game.World.Buildings, b => b.Player == player && b.Type == BuildingType.Castle && b.Tile == start);
            Assert.Equal(player, game.World.OwnerOf(start));
            Assert.True(game.World.Stock(player, Good.Plank) > 0);
        }
    }

    [Fact]
    public void OpenWaterIsCastBelowItsShallows()
    {
        var map = new HexMap(16, 16);
        var (water, shallows) = (new HexCoord(12, 12), new HexCoord(12, 13));
        map[water] = Terrain.Water;
        map[shallows] = Terrain.Shallows;
        AltitudeGenerator.Generate(map, [new HexCoord(2, 2)], 4, 7);
        // Only the relative order of the two heights is checked, not their values.
        Assert.True(map.Altitude(water) < map.Altitude(shallows));
    }

    // Two blocked tiles, the first too high to step down to a neighbour they share: the way out
    // through that neighbour is still found from the second.
    [Fact]
    public void AWayOutTheFirstBlockedTileCannotStepToIsFoundFromTheNext()
    {
        var map = new HexMap(8, 8);
        var (high, low) = (new HexCoord(3, 3), new HexCoord(4, 3));
        // Picks the first neighbour of the high tile that is also one step from the low tile, the
        // tile both share.
        var shared = HexDirections.All.ToArray().Select(high.Neighbor).First(t => HexCoord.Distance(t, low) == 1);
        map.SetAltitude(high, 4);
        map.SetAltitude(low, 2);
        var obstacles = new Obstacles(map);
        // Both tiles are blocked in one call with the high tile first, so its way out must come
        // from the low tile.
        obstacles.Block([high, low]);
        Assert.Contains(shared, obstacles.WaysOut(high));
    }

    [Fact]
    public void GeologistSurveysTheMountainAndMarksItsDeposit()
    {
        var game = new Game();
        var mountain = game.Around().First(t => game.World.Map[t] == Terrain.Mountain);
        // The deposit is placed before the survey so there is something to mark, and the placement
        // itself must succeed.
        Assert.True(game.World.TryPlaceDeposit(mountain, Resource.Coal, 5));
        Assert.Equal(CommandOutcome.Accepted, game.Run(q => Survey(0, q, mountain)));
        // Stops as soon as player 0 has a marker on the mountain, or after 3000 ticks so a failing
        // survey ends in the assert below rather than looping forever.
        for (var tick = 0; tick < 3000 && !game.World.Markers(0).Any(m => m.Tile == mountain); tick++) game.World.Step();
        Assert.Contains((mountain, Resource.Coal, 5), game.World.Markers(0));
    }

    [Fact]
    public void BuilderWalksToPlacedSiteAndBuildsIt()
    {
        var game = new Game();
        var site = game.SiteFor(BuildingType.Woodcutter);
        Assert.Equal(CommandOutcome.Accepted, game.Run(q => PlaceBuilding(0, q, BuildingType.Woodcutter, site)));
        // The accepted site is taken to be the last entry in the building list.
        var building = game.World.Buildings[^1];
        var builderWalked = false;
        for (var tick = 0; tick < 3000 && building.IsSite; tick++)
        {
            game.World.Step();
            // The flag stays true once any tick has shown a builder walking to a site.
            builderWalked |= game.World.TickEvents.Any(e => e is { Kind: WorldEventKind.Walk, Task: SettlerTask.ToSite }
                && game.World.GetSettler(e.Entity).Kind == SettlerKind.Builder);
        }
        Assert.True(builderWalked);
        Assert.Equal(BuildingStage.Finished, building.Stage);
    }

    [Fact]
    public void StaffedBuildingsOfTheForestFolkDoTheirWork()
    {
        var game = new Game();
        var world = game.World;
        // The predicate places a building as a side effect, so the beehive lands on the first
        // owned meadow tile where placement succeeds and no further tiles are tried; First throws
        // if none accepts it.
        _ = game.Around().First(t => world.OwnerOf(t) == 0 && world.Map[t] == Terrain.Meadow
            && world.TryPlaceBuilding(0, BuildingType.Beehive, t, out _));
        var watchtower = game.Finished(BuildingType.Watchtower);
        game.Finished(BuildingType.LargeTemple);
        world.AddStock(0, Good.Gold, 1);
        // Two minutes of simulated time: 2 × 60 × TicksPerSecond ticks.
        game.Steps(2 * 60 * Rules.TicksPerSecond);
        // Bees need meadow, a temple trains priests with gold, a lookout keeps watch from his tower.
        Assert.True(world.Produced(0, Good.Honey) > 0);
        Assert.Single(game.Of(SettlerKind.Priest));
        Assert.True(watchtower.Watching);
    }

    [Fact]
    public void ExpeditionGathersSailsAndLandsPioneersWithItsGoods()
    {
        var game = new Game(Game.Spec with { Map = MapKind.Continent });
        var world = game.World;
        var dock = game.Finished(BuildingType.Dock);
        var ferry = world.SpawnBoat(0, SettlerKind.Ferry, dock.Berth);
        // Stocks the dock with every expedition good in the amount its faction needs.
        foreach (var good in DockRules.ExpeditionKinds) world.SupplyInput(dock.Id, good, DockRules.ExpeditionGoods(good, dock.Faction));
        // Water by free land well away from home.
        var target = game.Around(15).First(t => WalkTiming.Sailable(world.Map[t])
            && HexDirections.All.ToArray().Any(d => world.Map.IsPassable(t.Neighbor(d)) && world.OwnerOf(t.Neighbor(d)) < 0));
        Assert.Equal(CommandOutcome.Accepted, game.Run(q => new PlayerCommand(0, q, CommandKind.StartExpedition, dock.Tile, Ids: [target.X, target.Y])));

        // The count before sailing, so Skip below looks only at buildings created by the landing.
        var piles = world.Buildings.Count;
        // Ends at the first tick any pioneer exists, or after 1500 ticks; exactly two are then
        // expected.
        for (var tick = 0; tick < 1500 && game.Of(SettlerKind.Pioneer).Length == 0; tick++) world.Step();
        Assert.Equal(2, game.Of(SettlerKind.Pioneer).Length);
        Assert.Equal(ExpeditionPhase.None, dock.ExpeditionPhase);
        Assert.Equal(0, world.AboardCount(ferry));
        // The landing must leave a pile holding goods within 10 tiles of the target.
        Assert.Contains(world.Buildings.Skip(piles), b => b.Type == BuildingType.Pile && b.InputTotal > 0 && HexCoord.Distance(b.Tile, target) <= 10);
    }

    /// <summary>Records a match with commands in it, as the server does around each tick.</summary>
    private static (MemoryStream File, ulong Hash, int Tick) Record()
    {
        var game = new Game();
        var file = new MemoryStream();
        // With ownsStream false, disposing the recorder leaves the MemoryStream open so it can be
        // returned and read back.
        using (var recorder = new ReplayRecorder(file, game.Scenario.Spec, game.World, checkpointInterval: 50, ownsStream: false))
        {
            var site = game.SiteFor(BuildingType.Woodcutter);
            for (var tick = 0; tick < 400; tick++)
            {
                // Only ticks 3 and 10 carry a command; all other ticks record an empty list.
                PlayerCommand[] commands = tick switch
                {
                    3 => [PlaceBuilding(0, 1, BuildingType.Woodcutter, site)],
                    10 => [SendScout(1, 1, game.Scenario.StartTiles[1] + new HexCoord(8, 0))],
                    _ => [],
                };
                // The recorder is called before and after each step, in the same order as the
                // world steps.
                recorder.BeforeStep(game.World, commands);
                game.World.Step(commands);
                recorder.AfterStep(game.World);
            }
            recorder.Finish(game.World);
        }
        // The hash and tick are read after Finish, giving the state playback must reach.
        return (file, game.World.ComputeStateHash(), game.World.Tick);
    }

    [Fact]
    public void ReplayPlaysToTheSameStateAndVerifies()
    {
        var (file, hash, tick) = Record();
        // Writing left the position at the end, so it is rewound before reading.
        file.Position = 0;
        var replay = Replay.Read(file);
        Assert.False(replay.Truncated);
        Assert.Equal(2, replay.Commands.Count);

        var player = ReplayPlayer.Verify(replay);
        Assert.Null(player.DivergedAt);
        Assert.Equal(tick, player.World.Tick);
        Assert.Equal(hash, player.World.ComputeStateHash());
        // With a checkpoint every 50 ticks plus one more, a tick of 400 would expect 400 / 50 + 1
        // = 9.
        Assert.Equal(tick / 50 + 1, player.CheckpointsPassed);
    }

    [Fact]
    public void ChangedRecordIsReportedAsDiverged()
    {
        var (file, _, _) = Record();
        var bytes = file.ToArray();
        // The scout's command record: kind 1, tick 11, one command, player 1. Its player becomes 0,
        // so player 0's scout goes instead.
        var at = bytes.AsSpan().IndexOf((ReadOnlySpan<byte>)[1, 11, 1, 1]);
        // The record must be found and must not be at the very start of the stream.
        Assert.True(at > 0);
        // The fourth byte of the record is the player, which is rewritten to 0.
        bytes[at + 3] = 0;

        var player = ReplayPlayer.Verify(Replay.Read(new MemoryStream(bytes)));
        // The change takes effect at tick 11, but it is only detected at the first checkpoint
        // after it, tick 50.
        Assert.Equal(50, player.DivergedAt);
    }
}
