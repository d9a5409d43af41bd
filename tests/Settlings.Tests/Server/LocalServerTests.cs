using Settlings.Hosting;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Sim;

namespace Settlings.Tests.Server;

public sealed class LocalServerTests
{
    [Fact]
    public void A_match_with_a_chain_bot_runs_and_grows()
    {
        using var local = new LocalServer(transport => new GameServer(Scenarios.Generate(new(96, 96, 1, 7)), transport));
        local.AddBot("Bot");
        var world = local.Server.World;
        // The starting piles are used up as the settlement grows, so only buildings proper count.
        int Finished() => world.Buildings.Count(b => b.Player == 0 && !b.Removed && b.Stage == BuildingStage.Finished && b.Type != BuildingType.Pile);
        var before = Finished();

        local.FastForward(14 * 60);

        Assert.Null(local.Fault);
        Assert.Equal(14 * 60, local.Tick);
        Assert.True(Finished() > before, $"{Finished()} finished buildings, {before} at the start");
    }
}
