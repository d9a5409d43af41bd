/*
 * Turns the game's shape data text into per-faction, per-building footprints, work points and drop
 * offsets. Each is parsed lazily on first use into a dictionary keyed by (faction, building).
 * Every load walks every Faction and BuildingType pair and looks up the faction's own entry under
 * `peoples`, falling back to the `*` entry. Drops and work points fall back key by key, while a
 * shape takes one whole entry. Build layers the entry's shape over a named class shape from
 * `classes`, then re-anchors the tiles on the door so the door becomes the zero offset. It also
 * checks that the footprint is non-empty, connected and has its door on its edge.
 */
using System.Collections.Generic;
using System.Linq;

namespace Settlings.Shared.Game;

public static class BuildingData
{
    /// <summary>
    /// The raw data text, fetched once and shared by the three loads below, though each load parses
    /// it again on its own.
    /// </summary>
    private static readonly System.Lazy<string> Json = new System.Lazy<string>(() => GameData.Base.Shapes);

    /// <summary>
    /// Filled by Load on the first Shape call. Lazy's default mode caches a factory exception, so
    /// bad shape data makes every later call rethrow the same error.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, BuildingShape>> Shapes = new System.Lazy<System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, BuildingShape>>(() => Load(Json.Value));

    private static readonly System.Lazy<System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, WorkPoint>> WorkPoints = new System.Lazy<System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, WorkPoint>>(() => LoadWorkPoints(Json.Value));

    private static readonly System.Lazy<System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, Settlings.Shared.Grid.HexCoord>> Drops = new System.Lazy<System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, Settlings.Shared.Grid.HexCoord>>(() => LoadDrops(Json.Value));

    // Where a carried good is laid down at a building, as an offset from its
    // door; the zero offset where the data gives none.
    public static Settlings.Shared.Grid.HexCoord Drop(BuildingType type, Faction faction)
    {
        return Drops.Value.GetValueOrDefault((faction, type));
    }

    // Each (faction, building)'s `drop` key, read from the faction's own entry
    // under `peoples` or else from the `*` entry; `at` is an [x, y] offset
    // from the door.
    //
    // A pair with no drop leaves no mark.
    public static System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, Settlings.Shared.Grid.HexCoord> LoadDrops(string json)
    {
        using (System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        }))
        {
            System.Text.Json.JsonElement root = document.RootElement;
            System.Text.Json.JsonElement peoples = root.GetProperty("peoples");
            System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, Settlings.Shared.Grid.HexCoord> drops = new System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, Settlings.Shared.Grid.HexCoord>();
            // Every enum pair is tried, so a faction or building absent from the data just leaves
            // its pair out, and Drop then gives the zero offset.
            foreach (Faction faction in System.Enum.GetValues<Faction>())
            {
                foreach (BuildingType type in System.Enum.GetValues<BuildingType>())
                {
                    // The faction's own key comes before `*`, so a faction-specific drop wins; a
                    // faction entry that exists but has no `drop` still falls through to the `*`
                    // entry.
                    string[] peopleKeys = new string[]
                    {
                        faction.ToString(),
                        "*"
                    };
                    System.Text.Json.JsonElement drop = default(System.Text.Json.JsonElement);
                    foreach (string key in peopleKeys)
                    {
                        // Once the faction key has set a drop, the `*` key is skipped instead of
                        // overwriting it.
                        if (drops.ContainsKey((faction, type)))
                        {
                            continue;
                        }
                        System.Text.Json.JsonElement? entry = Entry(peoples, key, type);
                        if (entry.HasValue && entry.Value.TryGetProperty("drop", out drop))
                        {
                            // A drop without `at` makes GetProperty throw KeyNotFoundException,
                            // and an `at` that is not a two-element array throws from Offset.
                            drops[(faction, type)] = Offset(drop.GetProperty("at"));
                        }
                    }
                }
            }
            return drops;
        }
    }

    // The footprint a building occupies on one faction's grid.
    // See buildings.md#Shape.
    public static BuildingShape Shape(BuildingType type, Faction faction)
    {
        // Load either fills every (faction, building) pair or throws, so once the data has loaded
        // this indexer finds any enum pair.
        return Shapes.Value[(faction, type)];
    }

    /// <summary>
    /// A pair with no work point yields default(WorkPoint), not an error.
    /// </summary>
    public static WorkPoint Work(BuildingType type, Faction faction)
    {
        return WorkPoints.Value.GetValueOrDefault((faction, type));
    }

    // Each (faction, building)'s `work` point, from the faction's own entry or
    // else the `*` entry. `facing` is `left` or `right`; `at` is an [x, y]
    // offset and `action` names what the worker does there.
    //
    // A building with no work point leaves no mark.
    public static System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, WorkPoint> LoadWorkPoints(string json)
    {
        using (System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        }))
        {
            System.Text.Json.JsonElement root = document.RootElement;
            System.Text.Json.JsonElement peoples = root.GetProperty("peoples");
            System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, WorkPoint> work = new System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, WorkPoint>();
            foreach (Faction faction in System.Enum.GetValues<Faction>())
            {
                foreach (BuildingType type in System.Enum.GetValues<BuildingType>())
                {
                    System.Text.Json.JsonElement? point = null;
                    string[] peopleKeys = new string[]
                    {
                        faction.ToString(),
                        "*"
                    };
                    // Faction key first, then `*`; the first entry carrying `work` is used and the
                    // loop stops, so a faction entry without `work` inherits the `*` one.
                    foreach (string key in peopleKeys)
                    {
                        if (point.HasValue)
                        {
                            break;
                        }
                        System.Text.Json.JsonElement wholeEntry;
                        System.Text.Json.JsonElement pointValue = default(System.Text.Json.JsonElement);
                        System.Text.Json.JsonElement? entry = Entry(peoples, key, type);
                        if (entry.HasValue && (wholeEntry = entry.Value).TryGetProperty("work", out pointValue))
                        {
                            point = pointValue;
                        }
                    }
                    System.Text.Json.JsonElement value;
                    // No work point under either key leaves the pair out of the dictionary.
                    if (!point.HasValue)
                    {
                        continue;
                    }
                    value = point.Value;
                    // Any failure while reading the point, such as a missing `facing`, `at` or
                    // `action`, is rethrown naming the faction and building, with the first error
                    // kept as the inner exception.
                    try
                    {
                        string text = value.GetProperty("facing").GetString();
                        // Only the exact lowercase strings pass; the stored flag is true for
                        // `left`, so `right` maps to false.
                        if (text != "left" && text != "right")
                        {
                            throw new System.InvalidOperationException("facing \"" + text + "\" is neither left nor right");
                        }
                        work[(faction, type)] = new WorkPoint(Offset(value.GetProperty("at")), text == "left", value.GetProperty("action").GetString());
                    }
                    catch (System.Exception exception)
                    {
                        throw new System.InvalidOperationException($"Work point for {faction} {type}: {exception.Message}", exception);
                    }
                }
            }
            return work;
        }
    }

    public static System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, BuildingShape> Load(string json)
    {
        using (System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        }))
        {
            System.Text.Json.JsonElement root = document.RootElement;
            System.Text.Json.JsonElement classes = root.GetProperty("classes");
            System.Text.Json.JsonElement peoples = root.GetProperty("peoples");
            System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, BuildingShape> shapes = new System.Collections.Generic.Dictionary<System.ValueTuple<Faction, BuildingType>, BuildingShape>();
            foreach (Faction faction in System.Enum.GetValues<Faction>())
            {
                foreach (BuildingType type in System.Enum.GetValues<BuildingType>())
                {
                    // The lowercased size name is the class used when the entry names none.
                    string size = BuildingRules.Size(type).ToString().ToLowerInvariant();
                    // Unlike drops and work points, a shape takes one whole entry: a faction
                    // entry, when present, hides the `*` entry entirely, even for keys it leaves
                    // out.
                    System.Text.Json.JsonElement? entry = Entry(peoples, faction.ToString(), type) ?? Entry(peoples, "*", type);
                    string @class = ((entry != null && entry.Value.TryGetProperty("class", out var classValue)) ? classValue.GetString() : size);
                    // The chosen class must be a key of `classes`, or GetProperty throws
                    // KeyNotFoundException; this call sits outside the try below.
                    System.Text.Json.JsonElement classShape = classes.GetProperty(@class);
                    try
                    {
                        // One bad pair aborts the whole load, and the rethrown message names that
                        // pair.
                        shapes[(faction, type)] = Build(classShape, entry);
                    }
                    catch (System.Exception exception)
                    {
                        throw new System.InvalidOperationException($"Building data for {faction} {type}: {exception.Message}", exception);
                    }
                }
            }
            return shapes;
        }
    }

    // A faction's entry for a building, or null when the faction or the
    // building is missing.
    private static System.Text.Json.JsonElement? Entry(System.Text.Json.JsonElement peoples, string people, BuildingType type)
    {
        System.Text.Json.JsonElement peopleEntry = default(System.Text.Json.JsonElement);
        System.Text.Json.JsonElement entry = default(System.Text.Json.JsonElement);
        return (peoples.TryGetProperty(people, out peopleEntry) && peopleEntry.TryGetProperty(type.ToString(), out entry)) ? entry : ((System.Text.Json.JsonElement?)null);
    }

    // Class shape, then the pair's shape overriding it. The door is checked
    // against the tiles, and the tiles anchored on it are ordered nearest the
    // door first, then by row and column, so a building reads the same
    // whichever way it was written down.
    private static BuildingShape Build(System.Text.Json.JsonElement classShape, System.Text.Json.JsonElement? entry)
    {
        System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord> tiles = new System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord>();
        // True when the latest base came from `tiles`; it only changes the wording of the door
        // error below.
        bool offsets = false;
        System.Text.Json.JsonElement? door = null;
        System.Text.Json.JsonElement[] shapes;
        // The class shape is applied first and the entry second, so the entry's keys override or
        // edit the class's tiles and door.
        if (entry.HasValue)
        {
            shapes = new System.Text.Json.JsonElement[2]
            {
                classShape,
                entry.Value
            };
        }
        else
        {
            shapes = new System.Text.Json.JsonElement[1]
            {
                classShape
            };
        }
        foreach (System.Text.Json.JsonElement element in shapes)
        {
            // Within one element the keys apply in this order. `hex`, `rect` and `tiles` each
            // replace the whole list, so the last of them given wins. Then `add` appends and
            // `remove` deletes. An entry with only `add` or `remove` therefore edits the class's
            // tiles.
            if (element.TryGetProperty("hex", out var hexValue))
            {
                tiles = Hex(hexValue.GetInt32());
                offsets = false;
            }
            if (element.TryGetProperty("rect", out var rectValue))
            {
                tiles = Rect(rectValue);
                offsets = false;
            }
            if (element.TryGetProperty("tiles", out var tilesValue))
            {
                tiles = Offsets(tilesValue);
                offsets = true;
            }
            if (element.TryGetProperty("add", out var addValue))
            {
                foreach (Settlings.Shared.Grid.HexCoord added in Offsets(addValue))
                {
                    // Skipping tiles already present keeps `add` from creating duplicates.
                    if (!tiles.Contains(added))
                    {
                        tiles.Add(added);
                    }
                }
            }
            if (element.TryGetProperty("remove", out var removeValue))
            {
                tiles.RemoveAll(Offsets(removeValue).Contains);
            }
            // The last `door` seen wins, so an entry's door overrides the class's. A class door
            // also survives an entry that replaces the tiles, and must then lie among the new
            // tiles.
            if (element.TryGetProperty("door", out var value))
            {
                door = value;
            }
        }
        // A negative `hex` radius, a `remove` of every tile or an empty `tiles` list ends here.
        if (tiles.Count == 0)
        {
            throw new System.InvalidOperationException("an empty footprint");
        }
        // Without a `door`, the middle of the front row is used; for any `rect` this works out to
        // (0, 0), as traced in Rect.
        Settlings.Shared.Grid.HexCoord doorTile = ((!door.HasValue) ? FrontMiddle(tiles) : Offset(door.Value));
        // The door is checked in the data's own coordinates, before re-anchoring.
        if (!tiles.Contains(doorTile))
        {
            throw new System.InvalidOperationException($"the door {doorTile} is not one of the footprint's tiles{(offsets ? "" : " (an offset from the hex's centre or the rectangle's front middle)")}");
        }
        // Subtracting the door makes the door tile the origin. Distinct drops duplicates an
        // explicit `tiles` list may carry. Sorting by distance from the origin puts the door
        // first, where Connected starts its search, and the y-then-x ties make equal shapes give
        // the same list however their tiles were listed.
        List<Settlings.Shared.Grid.HexCoord> anchored = tiles.Select((Settlings.Shared.Grid.HexCoord tile) => tile - doorTile).Distinct().OrderBy((Settlings.Shared.Grid.HexCoord tile) => Settlings.Shared.Grid.HexCoord.Distance(default(Settlings.Shared.Grid.HexCoord), tile))
            .ThenBy((Settlings.Shared.Grid.HexCoord tile) => tile.Y)
            .ThenBy((Settlings.Shared.Grid.HexCoord tile) => tile.X)
            .ToList();
        if (!Connected(anchored))
        {
            throw new System.InvalidOperationException("the footprint is not connected");
        }
        // The door fails when every neighbour of the origin, which is now the door, belongs to the
        // footprint, leaving it no outside side; a one-tile footprint skips this check.
        if (anchored.Count > 1 && Enumerable.All(Enumerable.Range(0, Settlings.Shared.Grid.HexDirections.Count), (int d) => anchored.Contains(default(Settlings.Shared.Grid.HexCoord).Neighbor((Settlings.Shared.Grid.HexDirection)d))))
        {
            throw new System.InvalidOperationException("the door is not on the footprint's edge");
        }
        // Reach is the largest distance of any tile from the door, 0 for a single tile;
        // BuildingRules reads it through FootprintReach to rule out far-apart pairs before
        // comparing tiles.
        return new BuildingShape(anchored, anchored.Max((Settlings.Shared.Grid.HexCoord tile) => Settlings.Shared.Grid.HexCoord.Distance(default(Settlings.Shared.Grid.HexCoord), tile)));
    }

    // The front row, which is the door's row, centred: dead-centre for an
    // odd row, the right one of the two middle tiles for an even one. The
    // rectangles run their width along x, so the front row is the one with
    // the largest y.
    private static Settlings.Shared.Grid.HexCoord FrontMiddle(System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord> tiles)
    {
        // Example: front-row x values -2, -1, 0, 1 give count 4 and index 2, so x = 0; with -1, 0,
        // 1 the index is 1, again x = 0.
        int front = tiles.Max((Settlings.Shared.Grid.HexCoord tile) => tile.Y);
        List<Settlings.Shared.Grid.HexCoord> row = tiles.Where((Settlings.Shared.Grid.HexCoord tile) => tile.Y == front).OrderBy((Settlings.Shared.Grid.HexCoord tile) => tile.X).ToList();
        return row[row.Count / 2];
    }

    /// <summary>
    /// Keeps each offset in the square of side 2·radius+1 whose HexCoord.Distance from the origin
    /// is at most `radius`; radius 0 gives only the origin and a negative radius an empty list.
    /// </summary>
    private static System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord> Hex(int radius)
    {
        System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord> tiles = new System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord>();
        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (Settlings.Shared.Grid.HexCoord.Distance(default(Settlings.Shared.Grid.HexCoord), new Settlings.Shared.Grid.HexCoord(dx, dy)) <= radius)
                {
                    tiles.Add(new Settlings.Shared.Grid.HexCoord(dx, dy));
                }
            }
        }
        return tiles;
    }

    /// <summary>
    /// Lays `depth` rows of `width` tiles, running back from y = 0 to y = 1 - depth.
    /// </summary>
    private static System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord> Rect(System.Text.Json.JsonElement size)
    {
        // Anything but two positive integers is rejected, so a zero-width or zero-depth rectangle
        // never reaches the empty-footprint check.
        if (size.GetArrayLength() != 2 || size[0].GetInt32() < 1 || size[1].GetInt32() < 1)
        {
            throw new System.InvalidOperationException($"{size} is not a [width, depth] rectangle");
        }
        int width = size[0].GetInt32();
        int depth = size[1].GetInt32();
        System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord> tiles = new System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord>();
        for (int row = 0; row < depth; row++)
        {
            for (int column = 0; column < width; column++)
            {
                // Row 0 starts at x = -width/2, so its middle index lands on x = 0: width 3 gives
                // -1, 0, 1 and width 4 gives -2 to 1. Each further row shifts left by (row+1)/2,
                // so rows 1 and 2 shift by 1 and rows 3 and 4 by 2.
                tiles.Add(new Settlings.Shared.Grid.HexCoord(column - width / 2 - (row + 1) / 2, -row));
            }
        }
        return tiles;
    }

    private static System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord> Offsets(System.Text.Json.JsonElement list)
    {
        return (from pair in list.EnumerateArray()
            select Offset(pair)).ToList();
    }

    private static Settlings.Shared.Grid.HexCoord Offset(System.Text.Json.JsonElement pair)
    {
        // An offset must have exactly two elements; elements that are not integers throw from
        // GetInt32.
        if (pair.GetArrayLength() != 2)
        {
            throw new System.InvalidOperationException($"{pair} is not an [x, y] offset");
        }
        return new Settlings.Shared.Grid.HexCoord(pair[0].GetInt32(), pair[1].GetInt32());
    }

    /// <summary>
    /// Breadth-first search from the first tile through neighbours inside the footprint. The
    /// footprint is connected when the search reaches as many tiles as the set holds. Build passes
    /// a non-empty, duplicate-free list, so tiles[0] exists and the counts compare like for like.
    /// </summary>
    private static bool Connected(System.Collections.Generic.List<Settlings.Shared.Grid.HexCoord> tiles)
    {
        System.Collections.Generic.HashSet<Settlings.Shared.Grid.HexCoord> set = tiles.ToHashSet();
        System.Collections.Generic.HashSet<Settlings.Shared.Grid.HexCoord> visited = new System.Collections.Generic.HashSet<Settlings.Shared.Grid.HexCoord> { tiles[0] };
        System.Collections.Generic.Queue<Settlings.Shared.Grid.HexCoord> queue = new System.Collections.Generic.Queue<Settlings.Shared.Grid.HexCoord>(new[] { tiles[0] });
        while (queue.TryDequeue(out var tile))
        {
            for (int i = 0; i < Settlings.Shared.Grid.HexDirections.Count; i++)
            {
                Settlings.Shared.Grid.HexCoord next = tile.Neighbor((Settlings.Shared.Grid.HexDirection)i);
                if (set.Contains(next) && visited.Add(next))
                {
                    queue.Enqueue(next);
                }
            }
        }
        return visited.Count == set.Count;
    }
}
