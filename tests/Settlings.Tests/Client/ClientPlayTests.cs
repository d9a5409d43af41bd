using System.Text.Json.Nodes;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Tests.Client;

/// <summary>Playing, the views and the building editor, each run from Main on the engine stand-in.</summary>
public class ClientPlayTests
{
    [Fact]
    public void HudToolsAndScriptedInputBecomeCommandsWhoseResultsComeBack()
    {
        var (exit, output) = ClientProgram.Run("--size", "128x96", "--seed", "3", "--tool", "1", "--point", "2,2", "--place",
            "--drag", "300,150,850,500", "--overlay", "plank", "--problems", "--diplomacy", "--click", "Propose peace", "--click-frame", "90",
            "--zoom", "1.2", "--yaw", "15", "--pitch", "50", "--wheel", "708,260,1", "--frames", "240", "--screenshot", "s.png");
        Assert.Equal(0, exit);
        // The storage placed with the first tool stands in the world the server sent back, so its panel opens.
        Assert.Contains("Storage   (player 0) / Under construction", output);
        // The drag's box selected the soldiers round the castle: the selection bar lists them.
        Assert.Matches(@"Selected:\s+\d+ swordsmen", output);
        Assert.Contains("Show Plank", output);
        Assert.Contains("Nothing standing still.", output);
        Assert.Contains("Player 1: at war; you proposed peace", output);
    }

    [Fact]
    public void TheThreeDAndTheFlatViewDrawTheGamesSettlersAndNoHudHidesTheHud()
    {
        var (exit, output) = ClientProgram.Run("--size", "128x96", "--seed", "3", "--benchmark", "0.2");
        Assert.Equal(0, exit);
        Assert.Matches(@"; [1-9]\d* settlers drawn", output);
        Assert.Contains("Stock: Plank", output);
        (exit, output) = ClientProgram.Run("--2d", "--no-hud", "--size", "128x96", "--seed", "3", "--benchmark", "0.2");
        Assert.Equal(0, exit);
        Assert.Matches(@"; [1-9]\d* settlers drawn", output);
        Assert.DoesNotContain("Stock:", output);
    }

    [Fact]
    public void TheBuildingEditorOpensOnTheDataFilesAndItsSaveButtonWritesTheBuildingsFile()
    {
        // The editor finds the data beside its project folder (res://../007_SettlingsShared), so both are copied.
        var root = Directory.CreateTempSubdirectory("settlings-editor-").FullName;
        try
        {
            var project = Directory.CreateDirectory(Path.Combine(root, "008_SettlingsClient")).FullName;
            File.Copy(Path.Combine(ClientProgram.Project, "project.godot"), Path.Combine(project, "project.godot"));
            var data = Directory.CreateDirectory(Path.Combine(root, "007_SettlingsShared", "Data", "buildings")).FullName;
            var file = Path.Combine(data, "Forester.json");
            File.Copy(Path.Combine(ClientProgram.Project, "..", "007_SettlingsShared", "Data", "buildings", "Forester.json"), file);
            Assert.Null(JsonNode.Parse(File.ReadAllText(file))!["shape"]);

            using var editor = new ClientProgram(project, ["--editor", "--click", "Save", "--frames", "10", "--screenshot", "e.png"]);
            Assert.Equal(0, editor.Exit());
            Assert.Contains("Building editor", editor.Output);
            // The stage picker opens on the finished stage.
            Assert.Matches(@"(?m)^\s+finished$", editor.Output);
            Assert.Contains($"Saved Forester (shared) to {file}.", editor.Output);
            var tiles = JsonNode.Parse(File.ReadAllText(file))!["shape"]!["tiles"]!.AsArray()
                .Select(t => new HexCoord((int)t![0]!, (int)t[1]!));
            Assert.Equal(BuildingRules.Footprint(BuildingType.Forester, Faction.Forest, default).ToHashSet(), tiles.ToHashSet());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
