/*
 * Seats one AI at each AiLevel plus one ChainBot in a LocalServer and fast-forwards three game
 * minutes. Every seat must then own a new finished building that is not a pile, and every AI seat
 * must have more living settlers than at the start. Seat i is taken as the i-th level, and the
 * last seat as the bot.
 */
using Settlings.Hosting;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Sim;

namespace Settlings.Tests.Hosting;

public class AiTests
{
    [Fact]
    public void AnAiSeatOfEachLevelGrowsAndAChainBotBuildsToo()
    {
        var levels = Enum.GetValues<AiLevel>();
        var scenario = Scenarios.Generate(new ScenarioSpec(96, 96, levels.Length + 1, 7));
        var world = scenario.World;
        using var host = new LocalServer(t => new GameServer(scenario, t));
        foreach (var level in levels) host.AddAi($"AI {level}", level);
        host.AddBot("Bot");
        // Scans every settler id and counts the living ones owned by the player.
        int Settlers(int player) =>
            Enumerable.Range(0, world.SettlerCount).Count(id => world.GetSettler(id) is { Dead: false } s && s.Player == player);
        var before = levels.Select((_, player) => Settlers(player)).ToArray();
        // Buildings past this count are the ones added during the run.
        var standing = world.Buildings.Count;

        // Three game minutes at 14 ticks a second.
        host.FastForward(3 * 60 * 14);

        Assert.Null(host.Fault);
        for (var player = 0; player <= levels.Length; player++)
            Assert.Contains(world.Buildings.Skip(standing), b => b.Player == player && !b.IsSite && b.Type != BuildingType.Pile);
        // The bot's seat is left out of the growth check.
        for (var player = 0; player < levels.Length; player++)
            Assert.True(Settlers(player) > before[player], $"player {player} ({levels[player]}) did not grow");
    }
}
