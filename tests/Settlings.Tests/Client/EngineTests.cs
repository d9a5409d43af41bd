namespace Settlings.Tests.Client;

/// <summary>The client's start on the engine stand-in: a local game from the options, and the main menu.</summary>
public class EngineTests
{
    [Fact]
    public void ALocalGameAgainstOneAiPlaysItsFramesAndSavesTheScreenshot()
    {
        using var client = new ClientProgram("--bots", "1", "--seed", "3", "--size", "128x96", "--frames", "120", "--screenshot", "shot.png");
        Assert.Equal(0, client.Exit());
        var shot = Path.Combine(client.Folder, "shot.png");
        Assert.Contains("Screenshot saved to " + shot, client.Output);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(shot)[..4]);
        // The HUD's clock reads the world's ticks: two seconds of frames move it past 0:00.
        Assert.Matches(@"0:0[1-9] ", client.Output);
        Assert.Contains("Stock: Plank", client.Output);
    }

    [Fact]
    public void TheMenuOpensWithoutOptionsAndItsStartButtonStartsThePlayTabsGame()
    {
        using (var menu = new ClientProgram())
        {
            Thread.Sleep(2000);
            Assert.Equal(0, menu.Interrupt());
            Assert.Contains("[Single player] Host Join Replay Tools", menu.Output);
            Assert.DoesNotContain("Stock:", menu.Output);
        }
        var (exit, output) = ClientProgram.Run("--click", "Start", "--frames", "90", "--screenshot", "s.png");
        Assert.Equal(0, exit);
        Assert.Contains("Stock: Plank", output);
        Assert.DoesNotContain("[Single player]", output);
    }
}
