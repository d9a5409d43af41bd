/*
 * Checks that loading game data throws InvalidOperationException whose message names the file at
 * fault, for three ways of breaking one embedded file.
 */
using Settlings.Shared.Game;

namespace Settlings.Tests.Shared;

public class GameDataTests
{
    [Theory]
    [InlineData("goods/Log.json", "{\"schema\": 1, \"value\": -1}")]
    [InlineData("buildings/Mill.json", "{\"schema\": 1, \"size\": \"small\",}")]
    [InlineData("terrains/Grass.json", "{\"schema\": 2}")]
    public void BrokenFileIsNamed(string file, string text)
    {
        var files = GameData.EmbeddedFiles();
        // Only this one entry is replaced, so the path in the message must be this file's.
        files[file] = text;
        var error = Assert.Throws<InvalidOperationException>(() => GameData.Load(files));
        Assert.Contains(file, error.Message);
    }
}
