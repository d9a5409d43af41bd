/*
 * Table tests for the shared rules. They cover parsing match-rule text, game settings validity,
 * the site check at a map edge, faction building costs and the fairness of trades. Each test calls
 * one static rule entry point with fixed inputs and compares the result with expected values.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Tests.Shared;

public class RulesTests
{
    /// <summary>
    /// The text is a mode, then optionally ':' and a good, then ':' and a count. "Conquest" and
    /// "economy" both parse, so case doesn't matter. A bare "economy" gets Gold and 100. An unknown
    /// mode, an unknown good or a count of zero fails.
    /// </summary>
    [Theory]
    [InlineData("Conquest", true, GameMode.Conquest, Good.Gold, 0)]
    [InlineData("economy", true, GameMode.Economy, Good.Gold, 100)]
    [InlineData("economy:Iron:50", true, GameMode.Economy, Good.Iron, 50)]
    [InlineData("free:1", false, default, default, 0)]
    [InlineData("7", false, default, default, 0)]
    [InlineData("economy:Nothing", false, default, default, 0)]
    [InlineData("economy:Gold:0", false, default, default, 0)]
    public void MatchRulesParse(string text, bool ok, GameMode mode, Good good, int count)
    {
        Assert.Equal(ok, MatchRules.TryParse(text, out var match));
        if (ok)
            Assert.Equal((mode, good, count), (match.Mode, match.TargetGood, match.TargetCount));
    }

    [Fact]
    public void GameSettingsValidity()
    {
        var settings = GameSettings.Default;
        Assert.True(settings.IsValid);
        // Each copy changes one field of the valid default, so each false result comes from that
        // field alone: a width one below MinSide, sandbox on, and two slots that share team 1.
        Assert.False((settings with { Width = GameSettings.MinSide - 1 }).IsValid);
        Assert.False((settings with { Sandbox = true }).IsValid);
        Assert.False((settings with { Slots = [Slot.Open with { Team = 1 }, Slot.Ai() with { Team = 1 }] }).IsValid);
    }

    // A castle in the corner spills off the map, which no site check may read.
    [Fact]
    public void ASiteOffTheMapEdgeIsNotEasy()
        => Assert.False(Levelling.IsEasy(new HexMap(16, 16), BuildingType.Castle, Faction.Forest, new HexCoord(0, 0)));

    // The castle costs 6 planks and 8 stone; the desert trades timber for stone at 3 to 1, the
    // steppe stone for hides at 2 to 1.
    [Theory]
    [InlineData(Faction.Forest, 6, 8, 0)]
    [InlineData(Faction.Desert, 4, 10, 0)]
    [InlineData(Faction.Steppe, 6, 4, 4)]
    public void FactionCostExchanges(Faction faction, int planks, int stone, int hides)
        => Assert.Equal(new BuildingCost(planks, stone, hides), FactionRules.Cost(BuildingType.Castle, faction));

    [Theory]
    [InlineData(Good.Log, 3, Good.Plank, 2, Fairness.Fair)]
    [InlineData(Good.Gold, 1, Good.Log, 2, Fairness.Generous)]
    [InlineData(Good.Log, 10, Good.Gold, 3, Fairness.Steep)]
    public void TradeFairness(Good give, int giveCount, Good get, int getCount, Fairness fairness)
        => Assert.Equal(fairness, TradeRules.Judge(give, giveCount, get, getCount));
}
