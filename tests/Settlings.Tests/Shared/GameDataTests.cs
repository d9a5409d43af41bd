using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Tests.Shared;

public class GameDataTests
{
    [Fact]
    public void BaseAnswersForEveryMember()
    {
        var data = GameData.Base;
        Assert.All(Enum.GetValues<BuildingType>(), t => Assert.NotNull(data.Building(t)));
        Assert.All(Enum.GetValues<Good>(), g => Assert.NotNull(data.Good(g)));
        Assert.All(Enum.GetValues<Terrain>(), t => Assert.NotEqual(default, data.Terrain(t)));
        Assert.All(Enum.GetValues<Faction>(), f => Assert.NotNull(data.People(f)));
        Assert.All(Enum.GetValues<Spell>(), s => Assert.NotNull(data.Spell(s)));
        Assert.All(Enum.GetValues<Beast>(), b => Assert.NotNull(data.Beast(b)));
        Assert.All(Enum.GetValues<SettlerKind>().Where(MilitaryRules.Fights), k => Assert.NotNull(data.Unit(k)));
    }

    [Theory]
    [InlineData("goods/Log.json", "{\"schema\": 1, \"value\": -1}")]
    [InlineData("buildings/Mill.json", "{\"schema\": 1, \"size\": \"small\",}")]
    [InlineData("terrains/Grass.json", "{\"schema\": 2}")]
    public void BrokenFileIsNamed(string file, string text)
    {
        var files = GameData.EmbeddedFiles();
        files[file] = text;
        var error = Assert.Throws<InvalidOperationException>(() => GameData.Load(files));
        Assert.Contains(file, error.Message);
    }

    [Fact]
    public void EveryBuildingShapeResolves()
    {
        foreach (var faction in Enum.GetValues<Faction>())
            foreach (var type in Enum.GetValues<BuildingType>())
                Assert.Contains(default(HexCoord), BuildingData.Shape(type, faction).Tiles);
    }
}
