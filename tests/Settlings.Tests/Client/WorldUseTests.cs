/*
 * Checks engine-free readings of a ClientWorld: which sound cues SoundScape collects near a chosen
 * tile, which garrison an attack may send, and where the stacks of each good sit. The first two
 * build their world from a real match, one through Session and one through an in-process
 * LocalServer whose client polls while it fast-forwards.
 */
using Settlings.Client;
using Settlings.Hosting;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Tests.Sim;

namespace Settlings.Tests.Client;

/// <summary>The client's engine-free readings of a <see cref="Settlings.Client.Core.ClientWorld"/> fed by a real match.</summary>
public class WorldUseTests
{
    [Fact]
    public void TheSoundScapeHearsTheAutoBuildersWorkNearTheEarOnly()
    {
        using var session = Session.Start(new LocalGame(96, 96, Bots: 0, Seed: 7, FastForwardTicks: 2, AutoBuild: new(1)));
        var world = session.Local.World!;
        // The far tile takes the map edge opposite the start on each axis, e.g. a start at 20,60
        // gives 95,0, so the builders' work there stays out of earshot.
        var far = new HexCoord(world.StartTile.X < 48 ? 95 : 0, world.StartTile.Y < 48 ? 95 : 0);
        var heard = new HashSet<string>();
        var cues = new List<SoundCue>();
        session.Speed = 20;
        // As the sounds do once a frame: the cues of the ticks since the last look.
        for (int i = 0, last = 0; i < 1000 && !heard.IsSupersetOf(["placed", "build"]); i++, last = world.Tick)
        {
            Thread.Sleep(5);
            session.Update();
            SoundScape.Collect(world, last, world.Tick, far, 5, null, cues);
            Assert.Empty(cues);
            SoundScape.Collect(world, last, world.Tick, world.StartTile, 20, null, cues);
            heard.UnionWith(cues.Select(c => c.Name));
        }

        Assert.Null(session.Fault);
        Assert.Superset(new HashSet<string> { "placed", "build" }, heard);
        Assert.Subset(SoundScape.Names.ToHashSet(), heard);
    }

    [Fact]
    public void AnAttackSendsTheCastleGarrisonButOneAgainstAnEnemyTowerInReach()
    {
        var game = new Game();
        var tower = game.Around(8).First(t => game.World.TryPlaceBuilding(1, BuildingType.SmallTower, t, out _));
        var castle = game.World.Buildings.First(b => b.Player == 0 && b.Type == BuildingType.Castle);
        using var host = new LocalServer(t => new GameServer(game.Scenario, t));
        using var client = host.Connect("Ann");
        host.FastForward(3, client.Poll);

        var world = client.World!;
        var target = world.BuildingAt(tower)!;
        Assert.True(AttackForce.CanAttack(world, target));
        Assert.False(AttackForce.CanAttack(world, world.Buildings[castle.Id]));
        // What may attack is the castle's garrison, ordered, less its first member: one stays
        // behind.
        Assert.Equal(castle.Garrison.Order().Skip(1), AttackForce.Available(world, target));
        Assert.NotEmpty(AttackForce.Available(world, target));
    }

    [Fact]
    public void AGoodsRowHoldsItsGoodsApartWithinItsFootprint()
    {
        foreach (var good in Enum.GetValues<Good>())
        {
            // For each good, every index below Holds(good) gives one place; the places must all
            // differ and lie within half the footprint's width either side of the centre.
            var row = Enumerable.Range(0, GoodStacks.Holds(good)).Select(i => GoodStacks.Of(good, i).Place).ToList();
            Assert.Equal(row.Count, row.Distinct().Count());
            Assert.All(row, place => Assert.InRange(Math.Abs(place.X), 0, GoodStacks.Footprint(good).Across / 2));
        }
    }
}
