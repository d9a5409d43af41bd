/*
 * Checks client rules that need no engine: the build menu's stock and cost text, building names,
 * and when an AI wants war. The stock case fills its world from a tick frame written and read back
 * through the protocol codec, as a server would send it.
 */
using Settlings.Client.Core;
using Settlings.Client.Core.Bots;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using K = Settlings.Protocol.WireEventKind;

namespace Settlings.Tests.ClientCore;

public class ClientRulesTests
{
    // The menu's stock counts the player's finished storage and piles only.
    [Fact]
    public void BuildMenuStockCountsOwnFinishedStorageAndPiles()
    {
        var world = new ClientWorld(new WelcomeMessage(ProtocolVersion.Current, 0, 2, 32, 32, 0, default));
        // Every placed building below carries this same array, holding 5 planks.
        var planks = new int[36];
        planks[(int)Good.Plank] = 5;
        WireEvent Store(int id, BuildingType type, int player = 0, BuildingStage stage = BuildingStage.Finished) =>
            new() { Kind = K.BuildingPlaced, Id = id, Player = player, BuildingType = type, Tile = new HexCoord(4 + 6 * id, 8), Stage = stage, Inputs = planks };
        var w = new ProtocolWriter();
        ProtocolCodec.Write(w, new TickFrameMessage(1, [Store(0, BuildingType.Storage), Store(1, BuildingType.Pile),
            Store(2, BuildingType.Storage, player: 1), Store(3, BuildingType.Storage, stage: BuildingStage.Site), Store(4, BuildingType.Sawmill)]));
        world.Apply(ProtocolCodec.ReadServer(w.ToArray()));

        var stock = BuildMenu.Stock(world);
        // Of the five buildings only the player's finished storage and its pile count, 5 + 5 = 10;
        // the other player's storage, the unfinished site and the sawmill add nothing.
        Assert.Equal(10, stock[(int)Good.Plank]);
        Assert.True(BuildMenu.Affordable(new BuildingCost(10, 0), stock));
        // The second part of BuildingCost is stone, and the stock holds none.
        Assert.False(BuildMenu.Affordable(new BuildingCost(10, 1), stock));
    }

    [Theory]
    [InlineData(0, 0, 0, "free")]
    [InlineData(1, 0, 1, "1 plank, 1 hide")]
    [InlineData(2, 3, 2, "2 planks, 3 stone, 2 hides")]
    public void CostTextNamesEachPart(int planks, int stone, int hides, string text) =>
        Assert.Equal(text, BuildMenu.CostText(new BuildingCost(planks, stone, hides)));

    [Theory]
    [InlineData(BuildingType.ResidenceSmall, "Small house")]
    [InlineData(BuildingType.IronSmelter, "Iron smelter")]
    public void BuildingNamesReadAsWords(BuildingType type, string name) => Assert.Equal(name, Names.Building(type));

    [Theory]
    [InlineData(AiLevel.Easy, 9, 1, true, false)]
    [InlineData(AiLevel.Normal, 3, 1, true, true)]
    [InlineData(AiLevel.Normal, 2, 1, true, false)]
    [InlineData(AiLevel.Hard, 3, 2, true, true)]
    [InlineData(AiLevel.Hard, 9, 1, false, false)]
    public void AiGoesToWarOnlyOnAKnownRivalItOutnumbers(AiLevel level, int mine, int theirs, bool known, bool war) =>
        Assert.Equal(war, AiDealings.WantsWar(level, mine, theirs, known));

}
