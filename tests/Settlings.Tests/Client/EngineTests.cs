/*
 * Runs the client as its own process, types keys into its standard input and stops it with Ctrl+C,
 * then checks what it printed and the settings file it left in its temporary folder.
 */
namespace Settlings.Tests.Client;

/// <summary>The client's start on the engine stand-in: the main menu, and the keys that toggle fullscreen.</summary>
public class EngineTests
{
    [Fact]
    public void F11AndAltEnterToggleFullscreenAndTheSettingsFileKeepsTheChoice()
    {
        using var client = new ClientProgram();
        client.Type("F11");
        client.WaitFor("Window mode: Fullscreen");
        client.Type("Alt+Enter");
        client.WaitFor("Window mode: Windowed");
        Assert.Equal(0, client.Interrupt());
        // The client was given the temporary folder as XDG_DATA_HOME, so its user data,
        // settings.cfg included, lands under godot/app_userdata/Settlings there; after F11 and
        // then Alt+Enter the stored choice is windowed again.
        var settings = File.ReadAllText(Path.Combine(client.Folder, "godot", "app_userdata", "Settlings", "settings.cfg"));
        Assert.Contains("[display]\n\nfullscreen=false\n", settings);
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
