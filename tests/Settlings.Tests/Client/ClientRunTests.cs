using System.Text.RegularExpressions;
using Settlings.Client;

namespace Settlings.Tests.Client;

/// <summary>The client's jobs run from Main on the engine stand-in: a bad start, a local game against AI, scripted
/// runs and the demos, sounds.</summary>
public class ClientRunTests
{
    [Fact]
    public void ABadStartShowsWhyOnTheMenuWhichStays()
    {
        using var client = new ClientProgram("--replay", "missing.stlr");
        client.WaitFor("Can't start");
        Thread.Sleep(1000);
        Assert.Equal(0, client.Interrupt());
        Assert.Contains("[Single player] Host Join Replay Tools", client.Output);
        // Indented: a text of the menu, besides the error printed when it happened.
        Assert.Matches(@"\n +Can't start: Could not find file '.*missing\.stlr'", client.Output);
        Assert.DoesNotContain("Stock:", client.Output);
    }

    [Fact]
    public void ALocalGameTakesItsShapeFromTheOptionsAndItsAiBuilds()
    {
        using var client = new ClientProgram("--size", "128x96", "--bots", "2", "--seed", "3", "--mode", "economy:Plank:500",
            "--faction", "steppe", "--ai-level", "hard", "--ai-faction", "desert", "--map", "islands", "--teams", "1,1,2",
            "--autobuild", "2", "--carriers", "3", "--fast-forward", "150", "--speed", "4", "--frames", "30", "--screenshot", "s.png");
        Assert.Equal(0, client.Exit());
        var output = client.Output;
        var shot = Path.Combine(client.Folder, "s.png");
        Assert.Contains("Screenshot saved to " + shot, output);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(shot)[..4]);
        // 150 fast-forward steps are the game's first 2:30; then it runs at four times the pace.
        Assert.Matches(@"\n +2:3\d   scout ready   speed 4x", output);
        Assert.Contains("Horse", output); // the steppe's own start goods
        // Planks counted for the AIs come from the sawmills they built, ours from the chains autobuild laid out.
        Assert.Matches(@"Economy: first to 500 Plank   you [1-9]\d*, player 1 [1-9]\d*, player 2 [1-9]\d*   Allied with player 1\n", output);

        (var exit, output) = ClientProgram.Run("--size", "128x96", "--sandbox", "--skirmish", "3s2B,4b", "--frames", "10", "--screenshot", "s.png");
        Assert.Equal(0, exit);
        Assert.Matches(@"Stock: nothing\s+Settlers: 0\scarriers, 0\sbuilders, 0\sdiggers, 0\sworkers, 5\ssoldiers", output);
    }

    [Fact]
    public void AScriptedRunClicksOnItsFrameAndSavesTheScreenshotAfterItsSeconds()
    {
        // Frame 40 comes after the 30 frames a screenshot waits by default: only --seconds lets the click happen.
        using var client = new ClientProgram("--size", "128x96", "--click", "Diplomacy  P", "--click-frame", "40",
            "--seconds", "2", "--screenshot", "shots/s.png");
        Assert.Equal(0, client.Exit());
        Assert.Contains("Screenshot saved to " + Path.Combine(client.Folder, "shots", "s.png"), client.Output);
        Assert.Contains("Player 1: at war", client.Output);

        // A click due after the run's second never comes: the menu is still there.
        var (exit, output) = ClientProgram.Run("--click", "Start", "--click-frame", "100", "--seconds", "1", "--screenshot", "s.png");
        Assert.Equal(0, exit);
        Assert.Contains("[Single player] Host Join Replay Tools", output);
    }

    [Theory]
    // The trade post's offers reach the player's world, and the HUD tells of one.
    [InlineData("trade", @"Trade post for player 0 at .*\n.*Trade post for player 1 at (?s:.*)Player 1 offers (you|anyone): ")]
    [InlineData("pioneer", @"Pioneers \d+, \d+ pushing the border out round")]
    [InlineData("work", @"Toolsmith at .*\n.*Weaponsmith at .*\n.*IronSmelter at ")]
    [InlineData("hunt", @"HunterHut at \d+,\d+, herd at ")]
    // Eight of the enemy's swordsmen beside the 42 settlers the start shows.
    [InlineData("siege", @" 50 settlers drawn")]
    [InlineData("tower", @"SmallTower at .* from the start\n.*LargeTower at .* from the start")]
    [InlineData("boat", @"Warship at .*\n.*Dock at \d+,\d+, berth .*\n.*Boats from ")]
    public void EachDemoSetsUpWhatItSaysAndTheBenchmarkReportsAndQuits(string demo, string lines)
    {
        var (exit, output) = ClientProgram.Run("--size", "128x96", $"--{demo}-demo", "--benchmark", "0.2");
        Assert.Equal(0, exit);
        Assert.Matches(lines, output);
        Assert.Matches(@"Benchmark: \d+ frames in 0\.\d s, .* fps; frame ms mean .*; \d+ settlers drawn", output);
    }

    [Theory]
    [InlineData("--volume 0.5", true, true)]
    [InlineData("--volume 0", true, false)]
    [InlineData("--no-sound", false, false)]
    public void TheSoundsLoadAndTheAisWorkIsHeardAtTheVolumeAsked(string options, bool loaded, bool heard)
    {
        // Watching the AI, whose buildings are placed and built within earshot: they reach the client's world.
        using var client = new ClientProgram(["--size", "128x96", "--seed", "3", "--spectate", "--speed", "8",
            "--seconds", "3", "--screenshot", "s.png", "--sound-log", .. options.Split(' ')]);
        Assert.Equal(0, client.Exit());
        Assert.Equal(loaded, client.Output.Contains($"Sounds: {SoundScape.Names.Length} loaded, missing: \n"));
        Assert.Equal(heard, Regex.IsMatch(client.Output, "Sound: (placed|build|finished) "));
    }
}
