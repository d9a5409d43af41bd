/*
 * Three building editors for the same bakery and people each merge their own part into one JSON
 * text in turn, keeping the keys it already held, and afterwards none of them is dirty.
 */
using System.Text.Json.Nodes;
using Settlings.Client.Core.Editor;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Tests.ClientCore;

public class BuildingEditorTests
{
    // The shape, the art and the work point land in the one file, beside what it held, at the top
    // for all peoples or under "peoples" for one.
    [Theory, InlineData(false), InlineData(true)]
    public void WriteIntoPutsShapeArtAndWorkIntoTheFile(bool forPeople)
    {
        var shape = new FootprintEditor(BuildingType.Bakery, Faction.Steppe);
        shape.SetDoor(new HexCoord(1, 1));
        var art = new ArtEditor(BuildingType.Bakery, Faction.Steppe);
        art.AddPost(5, -10);
        var work = new WorkPointEditor(BuildingType.Bakery, Faction.Steppe);
        work.Set(new HexCoord(1, 0));

        var file = "{ \"size\": \"medium\" }";
        // Each WriteInto gets the text the previous one returned, so all three parts pile up in
        // one file.
        foreach (var write in new Func<string, bool, string>[] { shape.WriteInto, art.WriteInto, work.WriteInto })
            file = write(file, forPeople);

        var root = JsonNode.Parse(file)!.AsObject();
        var block = forPeople ? root["peoples"]!["Steppe"]!.AsObject() : root;
        Assert.Equal("medium", (string?)root["size"]);
        // The tiles come out shifted by -1,-1, e.g. a tile at 2,1 is written [1,0].
        Assert.Equivalent(shape.Tiles.Select(t => $"[{t.X - 1},{t.Y - 1}]"), block["shape"]!["tiles"]!.AsArray().Select(t => t!.ToJsonString()));
        Assert.Equal("[1,0]", block["work"]!["at"]!.ToJsonString());
        Assert.Equal("[5,-10]", block["art"]!["posts"]!.AsArray().Last()!["at"]!.ToJsonString());
        Assert.Equal(forPeople, !root.ContainsKey("shape"));
        Assert.False(shape.Dirty || art.Dirty || work.Dirty);
    }
}
