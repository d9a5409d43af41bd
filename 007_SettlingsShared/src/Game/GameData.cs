/*
 * Reads the game's data files, either the JSON compiled into the assembly or a map of file name to
 * text, into one read-only lookup object, and checks them as it goes. Load parses every text. Read
 * then sorts the documents by folder and reads them in a fixed order: paths, terrains, goods,
 * beasts, spells, units, then sizes and buildings, then peoples. This order lets a later step (a
 * recipe's tool, a beast recipe, a people's workTime) look into arrays already filled. Every
 * problem is thrown as an InvalidOperationException that names the file and the property, through
 * small helpers that check the kind of a value and the allowed property names.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

/// <summary>
/// Everything the game knows about its things, read from the data files (see GameData.md):
/// buildings, units, goods, peoples, spells, terrain, beasts, paths and size classes.
/// </summary>
public sealed class GameData
{
    /// <summary>The only shape the data files can come in (GameData.md, "One file, one thing").</summary>
    public const int Schema = 1;

    /// <summary>
    /// Lazy defers reading and checking the embedded files until Base is first used; because Lazy
    /// caches a thrown exception, a bad embedded file makes every later access to Base rethrow the
    /// same error.
    /// </summary>
    static readonly Lazy<GameData> Embedded = new(() => Load(ReadEmbedded()));

    /// <summary>The data compiled into the assembly.</summary>
    public static GameData Base => Embedded.Value;

    /// <summary>The data files compiled into the assembly, keyed folder/Name.json, sizes.json or paths.json.</summary>
    public static Dictionary<string, string> EmbeddedFiles() => ReadEmbedded();

    /// <summary>
    /// Turns manifest resource names into the keys Load expects. Only the first dot is replaced, so
    /// a resource ending in buildings.A.B.json would become buildings/A.B.json. Each call reads
    /// every stream again and builds a new dictionary, so EmbeddedFiles callers may change the
    /// result freely.
    /// </summary>
    static Dictionary<string, string> ReadEmbedded()
    {
        var found = new Dictionary<string, string>();
        var assembly = typeof(GameData).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            // Resources outside the data namespace, or that are not JSON, are skipped, so other
            // embedded files do not disturb the data.
            if (!name.StartsWith(Prefix) || !name.EndsWith(".json"))
                continue;

            // The first dot after the prefix separates the folder from the name:
            // ...buildings.Dock.json is buildings/Dock.json, a bare ...paths.json is paths.json.
            var inside = name[Prefix.Length..^".json".Length];
            var dot = inside.IndexOf('.');
            var key = (dot < 0 ? inside : inside[..dot] + "/" + inside[(dot + 1)..]) + ".json";
            // The stream is taken as non-null because the name came straight from
            // GetManifestResourceNames.
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            found[key] = reader.ReadToEnd();
        }

        return found;
    }

    /// <summary>
    /// The data, with schema checked, references between the files (a recipe's beast,
    /// a people's buildings and spells) resolved and shapes gathered into <see cref="Shapes"/>.
    /// </summary>
    public static GameData Load(IReadOnlyDictionary<string, string> files)
    {
        // Every text is parsed before any is read, so a JSON syntax error in one file is reported
        // before any content checks on the others.
        var data = new GameData();
        var documents = new Dictionary<string, JsonDocument>();
        // The finally disposes every document parsed so far, whether a later parse fails or Read
        // throws. Anything kept past Load must therefore be copied out of the JsonElements, not
        // held as one.
        try
        {
            foreach (var (file, text) in files)
            {
                try
                {
                    documents[file] = JsonDocument.Parse(text, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
                }
                catch (JsonException inner)
                {
                    // The JsonException stays as the inner exception, so its line and position are
                    // still there for whoever catches this.
                    throw new InvalidOperationException($"Game data, {file}: not valid JSON ({inner.Message})", inner);
                }
            }

            data.Read(documents);
            return data;
        }
        finally
        {
            foreach (var document in documents.Values)
                document.Dispose();
        }
    }

    /// <summary>
    /// Each table is indexed by its enum member cast to byte and sized by the member count, so
    /// lookups line up only while the members run from 0 with no gaps. An entry stays null until
    /// Read fills it.
    /// </summary>
    readonly BuildingInfo[] _buildings = new BuildingInfo[Enum.GetValues<BuildingType>().Length];
    readonly UnitInfo[] _units = new UnitInfo[Enum.GetValues<SettlerKind>().Length];
    readonly GoodInfo[] _goods = new GoodInfo[Goods.Count];
    readonly PeopleInfo[] _peoples = new PeopleInfo[Enum.GetValues<Faction>().Length];
    readonly SpellInfo[] _spells = new SpellInfo[SpellRules.Count];
    readonly TerrainInfo[] _terrains = new TerrainInfo[Enum.GetValues<Terrain>().Length];
    readonly BeastInfo[] _beasts = new BeastInfo[Enum.GetValues<Beast>().Length];

    /// <summary>How paths and roads are walked, from paths.json.</summary>
    public PathInfo Paths { get; private set; } = null!;

    /// <summary>
    /// A null value means the building has no art for that people; a pair Read never stored also
    /// gives null through GetValueOrDefault.
    /// </summary>
    readonly Dictionary<(BuildingType, Faction), BuildingArt?> _art = [];
    /// <summary>
    /// Filled only for buildings whose file has "posts", at the top level or under a people; Posts
    /// turns a missing pair into an empty list.
    /// </summary>
    readonly Dictionary<(BuildingType, Faction), IReadOnlyList<BuildingPost>> _posts = [];

    /// <summary>
    /// The size classes and every building's shape, work and drop places, for all peoples ("*")
    /// and for each people on its own, as one JSON object.
    /// </summary>
    public string Shapes { get; private set; } = "";

    /// <summary>
    /// Only Load creates instances, so every GameData has passed all the checks in Read.
    /// </summary>
    GameData() { }

    public BuildingInfo Building(BuildingType type) => _buildings[(byte)type];
    public UnitInfo Unit(SettlerKind kind) => _units[(byte)kind];
    public GoodInfo Good(Good good) => _goods[(byte)good];
    public PeopleInfo People(Faction faction) => _peoples[(byte)faction];
    public SpellInfo Spell(Spell spell) => _spells[(byte)spell];
    public BeastInfo Beast(Beast beast) => _beasts[(byte)beast];
    public TerrainInfo Terrain(Terrain terrain) => _terrains[(byte)terrain];

    /// <summary>How <paramref name="type"/> is drawn for <paramref name="faction"/>.</summary>
    public BuildingArt? Art(BuildingType type, Faction faction) => _art.GetValueOrDefault((type, faction));

    /// <summary><paramref name="type"/>'s posts for <paramref name="faction"/>.</summary>
    public IReadOnlyList<BuildingPost> Posts(BuildingType type, Faction faction) => _posts.GetValueOrDefault((type, faction)) ?? [];

    /// <summary>
    /// The order of the sections below matters: each section may look up the tables that earlier
    /// sections filled, and the cross-checks near the end run only after every file of their kind
    /// has been read.
    /// </summary>
    void Read(Dictionary<string, JsonDocument> documents)
    {
        var byFolder = new Dictionary<string, Dictionary<string, JsonElement>>();
        JsonElement? sizes = null;
        JsonElement? paths = null;
        foreach (var (file, document) in documents)
        {
            var root = document.RootElement;
            // Every file, sizes.json and paths.json included, must be a JSON object whose "schema"
            // is exactly the current Schema number; a string "1" or a missing schema is refused.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Number || schema.GetInt32() != Schema)
                throw Error(file, $"needs \"schema\": {Schema}");

            if (file == "sizes.json")
                sizes = root;
            else if (file == "paths.json")
                paths = root;
            else
            {
                // Example: "units/Knight.json" gives the folder "units" and the name "Knight".
                // Only the first slash splits, so "a/b/c.json" gives the name "b/c", which later
                // fails as no member of the folder's enum.
                var slash = file.IndexOf('/');
                if (slash < 0 || !file.EndsWith(".json"))
                    throw Error(file, "isn't a data file (folder/Name.json, sizes.json or paths.json)");
                var folder = file[..slash];
                var name = file[(slash + 1)..^".json".Length];
                if (!byFolder.TryGetValue(folder, out var named))
                    byFolder[folder] = named = [];
                named[name] = root;
            }
        }

        // Take removes each known folder from byFolder. A folder with no files gives an empty
        // dictionary here, and the matching Every call below then reports its first missing file.
        var buildings = Take("buildings");
        var units = Take("units");
        var goods = Take("goods");
        var peoples = Take("peoples");
        var spells = Take("spells");
        var terrains = Take("terrains");
        var beasts = Take("beasts");
        // Whatever folder is still left after all the Take calls is unknown, so the first such
        // folder is reported.
        if (byFolder.Keys.FirstOrDefault() is { } stray)
            throw Error(stray + "/", "is no data folder (buildings, units, goods, peoples, spells, terrains, beasts)");
        if (sizes is null)
            throw Error("sizes.json", "is missing");
        if (paths is null)
            throw Error("paths.json", "is missing");
        var pathsRoot = paths.Value;

        // paths.json may hold only these keys; Way then checks the inside of "path" and "road" the
        // same way.
        Only(pathsRoot, "paths.json", "schema", "path", "road", "fadeSeconds");
        var (pathWalk, pathSteps) = Way("path");
        var (roadWalk, roadSteps) = Way("road");
        // Int already refuses negatives, so only 0 is caught as too small. For example, a path
        // walk of 4 ticks with a road walk of 3 passes, while a road walk of 5 is refused.
        if (pathWalk == 0 || roadWalk == 0 || roadWalk > pathWalk)
            throw Error("paths.json", "\"walk\" must be 1 or more ticks, a road's no slower than a path's");
        // A road must have strictly more steps than a path, so equal counts are refused as well.
        if (pathSteps == 0 || roadSteps <= pathSteps)
            throw Error("paths.json", "\"steps\": a path needs some, a road more than a path");
        // Seconds become ticks by multiplying by 14, so a fadeSeconds of 5 is stored as 70 ticks.
        Paths = new PathInfo(pathWalk, pathSteps, roadWalk, roadSteps, Int(pathsRoot, "paths.json", "fadeSeconds") * TicksPerSecond);

        foreach (var (name, t) in terrains)
        {
            var file = $"terrains/{name}.json";
            var terrain = Name<Terrain>(name, file);
            // Flag is false when "cosmetic" is absent, so a terrain is cosmetic only when it says
            // so.
            if (Flag(t, file, "cosmetic"))
            {
                Only(t, file, "schema", "cosmetic", "regrowSeconds", "color", "textures");
                // A cosmetic terrain is stored as impassable with no building and no resources;
                // only its colour, its regrow time (converted to ticks) and its textures come from
                // the file.
                _terrains[(byte)terrain] = new TerrainInfo(TerrainRules.Impassable, BuildRule.None, 0, 0, false, false, false, Color(t, file), 0, false, true, Int(t, file, "regrowSeconds") * TicksPerSecond, GroundTextures(t, file));
            }
            else
            {
                Only(t, file, "schema", "walk", "build", "trees", "crops", "stone", "water", "bees", "grazing", "wears", "color", "textures");
                // "walk" is either the string "impassable" or a tick count; any other string falls
                // through to Int, which then throws.
                var walk = t.TryGetProperty("walk", out var walkProperty) && walkProperty.ValueKind == JsonValueKind.String && walkProperty.GetString() == "impassable"
                    ? TerrainRules.Impassable
                    : Int(t, file, "walk");
                // Int accepts 0, so a walk of 0 is refused here: it would be neither impassable
                // nor a real cost.
                if (walk == 0)
                    throw Error(file, "\"walk\" must be 1 or more ticks, or \"impassable\"");
                var build = Text(t, file, "build");
                var rule = build switch
                {
                    "buildings" => BuildRule.Buildings,
                    "mines" => BuildRule.Mines,
                    "none" => BuildRule.None,
                    _ => throw Error(file, $"\"build\": \"{build}\" is none of buildings, mines, none"),
                };
                // "wears" defaults to true when it is absent; only an explicit false turns it off.
                // trees, crops and grazing default to 0.
                _terrains[(byte)terrain] = new TerrainInfo(walk, rule, Int(t, file, "trees", 0), Int(t, file, "crops", 0), Flag(t, file, "stone"), Flag(t, file, "water"), Flag(t, file, "bees"), Color(t, file), Int(t, file, "grazing", 0), !t.TryGetProperty("wears", out _) || Flag(t, file, "wears"), false, 0, GroundTextures(t, file));
            }
        }

        Every<Terrain>(terrains, "terrains");
        // At least one terrain must be passable, or no unit could move anywhere.
        if (!_terrains.Any(info => info.IsPassable))
            throw Error("terrains/", "no terrain can be walked on");
        // Cleared is the only terrain checked by member here; Every above has already made sure
        // its file exists, so its table entry is filled.
        if (!_terrains[(byte)Grid.Terrain.Cleared].Cosmetic)
            throw Error("terrains/Cleared.json", "must be cosmetic: it lies only over the ground under buildings");

        foreach (var (name, g) in goods)
        {
            var good = Name<Good>(name, $"goods/{name}.json");
            var file = $"goods/{name}.json";
            Only(g, file, "schema", "value", "tool", "food", "material", "weapon", "eatenAs");
            // The good named in "eatenAs" only has to exist as a Good here. Whether that good is a
            // food is checked at the end of Read, once every good has been read, since it may come
            // later in the dictionary.
            Good? eatenAs = g.TryGetProperty("eatenAs", out var eatenAsProperty) ? Name<Good>(eatenAsProperty.GetString() ?? "", $"{file}, \"eatenAs\"") : null;
            if (eatenAs is not null && !Flag(g, file, "food"))
                throw Error(file, "\"eatenAs\" is for a food");
            _goods[(byte)good] = new GoodInfo(Int(g, file, "value"), Flag(g, file, "tool"), Flag(g, file, "food"), Flag(g, file, "material"), Flag(g, file, "weapon"), eatenAs);
        }

        Every<Good>(goods, "goods");

        // Beasts are read before spells, units and buildings because beast recipes in buildings
        // copy their feed, outputs and times from _beasts.
        foreach (var (name, b) in beasts)
            _beasts[(byte)Name<Beast>(name, $"beasts/{name}.json")] = ReadBeast(b, $"beasts/{name}.json");

        Every<Beast>(beasts, "beasts");

        // Each pair of beasts is compared once, the later against the earlier. The error names the
        // later one. Beasts with no good, or with no "wild" section, never clash.
        foreach (var beast in Enum.GetValues<Beast>())
        {
            var info = _beasts[(byte)beast];
            foreach (var other in Enum.GetValues<Beast>())
            {
                if (other < beast && info.Good is { } good && _beasts[(byte)other].Good == good)
                    throw Error($"beasts/{beast}.json", $"\"good\": {good} is {other}'s already");
                if (other < beast && info.Wild is { } wild && _beasts[(byte)other].Wild?.Kind == wild.Kind)
                    throw Error($"beasts/{beast}.json", $"\"wild\", \"kind\": {wild.Kind} is {other}'s already");
            }
        }

        foreach (var (name, s) in spells)
        {
            var spell = Name<Spell>(name, $"spells/{name}.json");
            var file = $"spells/{name}.json";
            Only(s, file, "schema", "name", "cost", "radius", "seconds");
            // The spell's duration is stored in ticks, so "seconds": 10 becomes 140.
            _spells[(byte)spell] = new SpellInfo(Text(s, file, "name"), Int(s, file, "cost"), Int(s, file, "radius"), Int(s, file, "seconds") * TicksPerSecond);
        }

        Every<Spell>(spells, "spells");

        foreach (var (name, u) in units)
        {
            var kind = Name<SettlerKind>(name, $"units/{name}.json");
            var file = $"units/{name}.json";
            // Only fighting kinds may have a file here; anything else is refused, not ignored.
            if (!MilitaryRules.Fights(kind))
                throw Error(file, $"{kind} doesn't fight: only fighting units have numbers here");
            Only(u, file, "schema", "hp", "damage", "reach");
            // hp and damage each hold one value per rank; reach is a single number.
            _units[(byte)kind] = new UnitInfo(Ranks("hp"), Ranks("damage"), Int(u, file, "reach"));

            // One number per rank.
            int[] Ranks(string property)
            {
                const int ranks = 3;
                // GetInt32 throws for a value that is not a whole number, so a bad entry in a rank
                // list fails with a JSON error, not a game-data one.
                var values = Array(u, file, property).Select(v => v.GetInt32()).ToArray();
                return values.Length == ranks ? values : throw Error(file, $"\"{property}\" needs one number per rank ({ranks})");
            }
        }

        // Every is not used for units because kinds that don't fight have no file; instead each
        // fighting kind must have filled its table entry.
        foreach (var kind in Enum.GetValues<SettlerKind>())
            if (MilitaryRules.Fights(kind) && _units[(byte)kind] is null)
                throw Error($"units/{kind}.json", "is missing");

        // Shapes is laid out as {"classes": {size: …}, "peoples": {"*": {building: entry},
        // Faction: {building: entry}}}. Entries under "*" hold for every people, and entries under
        // a faction come from that building's "peoples" overrides.
        var shapes = new JsonObject
        {
            ["classes"] = new JsonObject(),
            ["peoples"] = new JsonObject { ["*"] = new JsonObject() },
        };
        foreach (var (size, value) in sizes.Value.EnumerateObject().Select(p => (p.Name, p.Value)))
        {
            if (size == "schema")
                continue;
            // A size class key must be a lowercase BuildingSize name. A key in capitals is refused
            // even though the case-insensitive parse would accept it.
            if (!Enum.TryParse<BuildingSize>(size, true, out _) || size != size.ToLowerInvariant())
                throw Error("sizes.json", $"\"{size}\" is no size class ({string.Join(", ", Enum.GetNames<BuildingSize>().Select(n => n.ToLowerInvariant()))})");
            // The class is copied from its raw text into a JsonNode, so it outlives the disposed
            // document.
            shapes["classes"]![size] = JsonNode.Parse(value.GetRawText());
        }

        // Every faction gets an object, even one with no overrides, so the peoples section always
        // has one key per faction besides "*".
        foreach (var faction in Enum.GetValues<Faction>())
            shapes["peoples"]![faction.ToString()] = new JsonObject();

        foreach (var (name, b) in buildings)
        {
            var type = Name<BuildingType>(name, $"buildings/{name}.json");
            var file = $"buildings/{name}.json";
            Only(b, file, "schema", "size", "cost", "claim", "residents", "garrison", "recipe", "shape", "work", "drop", "art", "posts", "peoples");
            var sizeName = Text(b, file, "size");
            // The same lowercase rule as for the sizes.json keys.
            if (!Enum.TryParse<BuildingSize>(sizeName, true, out var size) || sizeName != sizeName.ToLowerInvariant())
                throw Error(file, $"\"size\": \"{sizeName}\" is no size class");
            var cost = Object(b, file, "cost");
            Only(cost, file, "planks", "stone");
            // A building without "garrison" holds no swordsmen and no bowmen; if "garrison" is
            // present, it must give both numbers.
            var garrison = (0, 0);
            if (b.TryGetProperty("garrison", out var garrisonProperty))
            {
                Only(garrisonProperty, file, "swordsmen", "bowmen");
                garrison = (Int(garrisonProperty, file, "swordsmen"), Int(garrisonProperty, file, "bowmen"));
            }

            // The recipe is read here, after goods and beasts, because ReadRecipe looks up tools
            // in _goods and beast recipes in _beasts. The third part of the cost is always 0,
            // since the file has only planks and stone.
            _buildings[(byte)type] = new BuildingInfo(size, new BuildingCost(Int(cost, file, "planks"), Int(cost, file, "stone"), 0), Int(b, file, "claim", 0), Int(b, file, "residents", 0), garrison, b.TryGetProperty("recipe", out var recipe) ? ReadRecipe(recipe, file) : null);

            var entry = Entry(b, file);
            // A building with no shape, work or drop gets no "*" entry at all.
            if (entry.Count > 0)
                shapes["peoples"]!["*"]![name] = entry;

            // The top-level art and posts are first stored for every faction; the "peoples" loop
            // below replaces them only for the factions it names.
            var art = b.TryGetProperty("art", out var artProperty) ? BuildingArt.Read(artProperty, file) : null;
            foreach (var faction in Enum.GetValues<Faction>())
                _art[(type, faction)] = art;

            if (b.TryGetProperty("posts", out var posts))
                foreach (var faction in Enum.GetValues<Faction>())
                    _posts[(type, faction)] = BuildingPost.Read(posts, file);

            if (b.TryGetProperty("peoples", out var peoplesProperty))
                foreach (var people in peoplesProperty.EnumerateObject())
                {
                    var faction = Name<Faction>(people.Name, $"{file}, \"peoples\"");
                    // A people's override may hold only shape, work, drop, art and posts; its own
                    // size, cost and recipe cannot differ from the building's.
                    Only(people.Value, file, "shape", "work", "drop", "art", "posts");
                    if (people.Value.TryGetProperty("posts", out var factionPosts))
                        _posts[(type, faction)] = BuildingPost.Read(factionPosts, file);
                    // Unlike the "*" entry, a faction's entry is written even when it is empty.
                    shapes["peoples"]![faction.ToString()]![name] = Entry(people.Value, file);
                    if (people.Value.TryGetProperty("art", out var factionArt))
                        _art[(type, faction)] = BuildingArt.Read(factionArt, file);
                }
        }

        Every<BuildingType>(buildings, "buildings");
        Shapes = shapes.ToJsonString();

        foreach (var (name, p) in peoples)
        {
            var faction = Name<Faction>(name, $"peoples/{name}.json");
            var file = $"peoples/{name}.json";
            Only(p, file, "schema", "name", "buildings", "spells", "manaGood", "specialUnit", "specialGood", "specialTakesBow", "also", "costs", "workTime", "cannotMake", "startingStock");
            // Both conversion costs default to 0 when "costs" or either key is absent.
            var timberToStone = 0;
            var stoneToHides = 0;
            if (p.TryGetProperty("costs", out var costs))
            {
                Only(costs, file, "timberToStone", "stoneToHides");
                timberToStone = Int(costs, file, "timberToStone", 0);
                stoneToHides = Int(costs, file, "stoneToHides", 0);
            }

            // "workTime" maps a building name to [times, over], two positive numbers. It is only
            // allowed for buildings that have a recipe, which is why buildings are read before
            // peoples.
            var workTime = new Dictionary<BuildingType, (int, int)>();
            if (p.TryGetProperty("workTime", out var workTimeProperty))
                foreach (var one in workTimeProperty.EnumerateObject())
                {
                    var type = Name<BuildingType>(one.Name, $"{file}, \"workTime\"");
                    var times = one.Value.EnumerateArray().Select(v => v.GetInt32()).ToArray();
                    // Example: [3, 60] passes, while [3] or [0, 60] is refused.
                    if (times.Length != 2 || times[0] <= 0 || times[1] <= 0)
                        throw Error(file, $"\"workTime\" for {type} needs [times, over], two positive numbers");
                    if (_buildings[(byte)type].Recipe is null)
                        throw Error(file, $"\"workTime\" for {type}, which has no recipe");
                    workTime[type] = (times[0], times[1]);
                }

            var spellList = Names<Spell>(p, file, "spells");
            // The special unit must be a kind that MilitaryRules counts as special.
            var special = Name<SettlerKind>(Text(p, file, "specialUnit"), $"{file}, \"specialUnit\"");
            if (!MilitaryRules.IsSpecial(special))
                throw Error(file, $"\"specialUnit\": {special} isn't a special unit");

            // The "buildings" list is kept in file order; the checks after this loop compare the
            // lists of all peoples position by position.
            _peoples[(byte)faction] = new PeopleInfo(
                Text(p, file, "name"),
                Names<BuildingType>(p, file, "buildings"),
                p.TryGetProperty("also", out _) ? Names<BuildingType>(p, file, "also") : [],
                spellList,
                Name<Good>(Text(p, file, "manaGood"), $"{file}, \"manaGood\""),
                special,
                Name<Good>(Text(p, file, "specialGood"), $"{file}, \"specialGood\""),
                !p.TryGetProperty("specialTakesBow", out var takesBow) || takesBow.ValueKind != JsonValueKind.False,
                timberToStone,
                stoneToHides,
                workTime,
                p.TryGetProperty("cannotMake", out _) ? Names<Good>(p, file, "cannotMake").ToHashSet() : [],
                p.TryGetProperty("startingStock", out var stock)
                    ? [.. stock.EnumerateArray().Select(pair =>
                    {
                        // Each startingStock entry must have exactly two elements, a good's name
                        // and a count.
                        if (pair.GetArrayLength() != 2)
                            throw Error(file, "\"startingStock\" needs [good, count] pairs");
                        return (Name<Good>(pair[0].GetString(), $"{file}, \"startingStock\""), pair[1].GetInt32());
                    })]
                    : []);
        }

        Every<Faction>(peoples, "peoples");

        var factions = Enum.GetValues<Faction>();
        // The people with enum value 0 sets the expected count, and every people's "buildings"
        // must have that many entries, one per role, so the same position means the same role for
        // every people.
        var roles = _peoples[0].Buildings.Length;
        foreach (var faction in factions)
            if (_peoples[(byte)faction].Buildings.Length != roles)
                throw Error($"peoples/{faction}.json", $"\"buildings\" lists {_peoples[(byte)faction].Buildings.Length}, others {roles}: one per role, side by side");

        // A building type may belong to at most one people, counting both "buildings" and "also";
        // a type no people lists passes.
        foreach (var type in Enum.GetValues<BuildingType>())
            if (factions.Count(f => _peoples[(byte)f].Buildings.Contains(type) || _peoples[(byte)f].Also.Contains(type)) > 1)
                throw Error("peoples/", $"{type} is more than one people's own");

        // A spell that SpellRules counts as cast must be in exactly one people's "spells"; any
        // other spell must be in none.
        foreach (var spell in Enum.GetValues<Spell>())
            if (factions.Count(f => _peoples[(byte)f].Spells.Contains(spell)) != (SpellRules.IsCast(spell) ? 1 : 0))
                throw Error($"spells/{spell}.json", SpellRules.IsCast(spell) ? "must be exactly one people's spell" : "isn't cast, so it's no people's spell");

        // This runs last for goods because an "eatenAs" may name a good read after the one that
        // names it.
        foreach (var good in Goods.All)
            if (_goods[(byte)good].EatenAs is { } eaten && !_goods[(byte)eaten].Food)
                throw Error($"goods/{good}.json", $"\"eatenAs\": {eaten} isn't a food");

        // The files of one folder, taken out so that what's left over is no data folder.
        Dictionary<string, JsonElement> Take(string folder) =>
            byFolder.Remove(folder, out var named) ? named : [];

        // A path or a road from paths.json: the ticks a step takes and how many steps make it.
        (int Walk, int Steps) Way(string name)
        {
            // Way needs both "walk" and "steps"; 0 is only refused by the checks where Way's
            // results are used.
            var way = Object(pathsRoot, "paths.json", name);
            Only(way, "paths.json", "walk", "steps");
            return (Int(way, "paths.json", "walk"), Int(way, "paths.json", "steps"));
        }
    }

    /// <summary>
    /// <paramref name="file"/>'s <paramref name="property"/>: a
    /// [good, count] pair for every good, each count a whole number more than 0.
    /// </summary>
    static List<(Good Good, int Count)> Pairs(JsonElement e, string file, string property) =>
        [.. Array(e, file, property).Select(p =>
        {
            // Each entry must be a two-element array whose second element fits in an int and is
            // more than 0; zero and negative counts are refused here, unlike in Int.
            if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() != 2 || !p[1].TryGetInt32(out var count) || count <= 0)
                throw Error(file, $"\"{property}\" needs [good, count] pairs");

            // A missing or non-string name becomes "", which Name refuses as no Good.
            return (Name<Good>(p[0].GetString() ?? "", $"{file}, \"{property}\""), count);
        })];

    static BeastInfo ReadBeast(JsonElement e, string file)
    {
        // Only "name" and "model" are required; each other section is read only if present.
        Only(e, file, "schema", "name", "good", "rearing", "carcass", "milk", "wild", "model");

        // "good" is optional, but a beast that is reared needs one.
        var good = e.TryGetProperty("good", out var goodProperty) ? Name<Good>(goodProperty.GetString() ?? "", $"{file}, \"good\"") : (Good?)null;
        BeastRearing? rearing = null;
        if (e.TryGetProperty("rearing", out var rearingProperty))
        {
            Only(rearingProperty, file, "feed", "seconds", "grazes");
            // Both rearing and milking convert their seconds to ticks and default "grazes" to 0.
            rearing = new BeastRearing(Pairs(rearingProperty, file, "feed"), Int(rearingProperty, file, "seconds") * TicksPerSecond, Int(rearingProperty, file, "grazes", 0));
            if (good is null)
                throw Error(file, "\"rearing\" needs a \"good\": what a reared beast is carried and stored as");
        }

        BeastCarcass? carcass = null;
        if (e.TryGetProperty("carcass", out var carcassProperty))
        {
            Only(carcassProperty, file, "gives", "seconds");
            var gives = Names<Good>(carcassProperty, file, "gives");
            // gives[0] is the main good; a second entry, if present, becomes the byproduct in
            // butchering and hunting recipes.
            if (gives.Length is (< 1 or > 2))
                throw Error(file, "\"carcass\", \"gives\": one good, or two (the second a byproduct)");
            // "seconds" is optional here and defaults to 0. A carcass with 0 work ticks can still
            // be hunted, but ReadBeastRecipe refuses to butcher it.
            carcass = new BeastCarcass(gives, Int(carcassProperty, file, "seconds", 0) * TicksPerSecond);
        }

        BeastMilk? milk = null;
        if (e.TryGetProperty("milk", out var milkProperty))
        {
            Only(milkProperty, file, "good", "feed", "seconds", "grazes");
            milk = new BeastMilk(Name<Good>(Text(milkProperty, file, "good"), $"{file}, \"milk\""), Pairs(milkProperty, file, "feed"), Int(milkProperty, file, "seconds") * TicksPerSecond, Int(milkProperty, file, "grazes", 0));
        }

        BeastWild? wild = null;
        if (e.TryGetProperty("wild", out var wildProperty))
        {
            Only(wildProperty, file, "kind", "herd", "range", "wanderSteps", "grazeSeconds", "regrowSeconds", "quietRadius", "hp", "spawn");
            var kind = Name<SettlerKind>(Text(wildProperty, file, "kind"), $"{file}, \"wild\", \"kind\"");
            // Pair refuses anything but two whole numbers with 1 ≤ least ≤ most, so [2, 5] passes
            // and [5, 2] or [0, 3] does not.
            var (least, most) = Pair("herd");
            var (grazeSecondsLeast, grazeSecondsMost) = Pair("grazeSeconds");

            BeastSpawn? spawn = null;
            if (wildProperty.TryGetProperty("spawn", out var spawnProperty))
            {
                Only(spawnProperty, file, "terrains", "tilesPerHerd", "startDistance");
                spawn = new BeastSpawn(
                    Names<Terrain>(spawnProperty, file, "terrains").ToHashSet(),
                    Int(spawnProperty, file, "tilesPerHerd"),
                    Int(spawnProperty, file, "startDistance", 0));
                // Int already refuses negatives, so a tilesPerHerd of 0 is the only value too
                // small; an empty terrain list is refused as well.
                if (spawn.TilesPerHerd == 0 || spawn.Terrains.Count == 0)
                    throw Error(file, "\"spawn\" needs some \"terrains\" and 1 or more \"tilesPerHerd\"");
            }

            wild = new BeastWild(kind, least, most, Int(wildProperty, file, "range"), Int(wildProperty, file, "wanderSteps"), grazeSecondsLeast, grazeSecondsMost, Int(wildProperty, file, "regrowSeconds"), Int(wildProperty, file, "quietRadius"), Int(wildProperty, file, "hp"), spawn);
            // Unlike the other wild timings, regrowSeconds is kept in seconds here, not converted
            // to ticks. quietRadius may be 0.
            if (wild.Range == 0 || wild.WanderSteps == 0 || wild.RegrowSeconds == 0 || wild.Hp == 0)
                throw Error(file, "\"wild\": \"range\", \"wanderSteps\", \"regrowSeconds\" and \"hp\" must be 1 or more");
        }

        var model = Object(e, file, "model");
        Only(model, file, "body", "head", "legs", "color");
        // legs is read as a float and must be more than 0; the other model parts go through Triple
        // below.
        if (!model.TryGetProperty("legs", out var legs) || legs.ValueKind != JsonValueKind.Number || legs.GetSingle() is <= 0)
            throw Error(file, "\"model\", \"legs\" must be a length more than 0");

        return new BeastInfo(Text(e, file, "name"), good, rearing, carcass, milk, wild, new BeastModel(Triple("body"), Triple("head"), legs.GetSingle(), Color(model, file)));

        // A part of the model: [width, height, length], each more than 0.
        (float X, float Y, float Z) Triple(string property) =>
            Array(model, file, property).Select(v => v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0).ToArray() is [var x, var y, var z] && x > 0 && y > 0 && z > 0
                ? (x, y, z) : throw Error(file, $"\"model\", \"{property}\" needs [width, height, length], each more than 0");

        // A pair of numbers [least, most] in "wild", each 1 or more, "most" at least "least".
        (int Least, int Most) Pair(string property) =>
            Array(wildProperty, file, property).Select(v => v.TryGetInt32(out var n) ? n : -1).ToArray() is [var least, var most] && least >= 1 && most >= least
                ? (least, most) : throw Error(file, $"\"{property}\" needs [least, most], 1 or more");
    }

    /// <summary>
    /// A recipe that rears, butchers, milks or hunts a beast (GameData.md, "Beasts"): it names
    /// the beast with "rears", "butchers", "milks" or "hunts" and takes its inputs, outputs and
    /// times from the beast's data. Null for any other recipe.
    /// </summary>
    /// <remarks>
    /// A hunt gives the beast's carcass and keeps its own "seconds" and "radius"; the other three
    /// are Workshop recipes and take all of their timing from the beast.
    /// </remarks>
    Recipe? ReadBeastRecipe(JsonElement r, string file, SettlerKind worker, Good? tool, WorkStyle style)
    {
        // A recipe may name at most one beast use. Naming two or more fails on the second one
        // found.
        string[] uses = ["rears", "butchers", "milks", "hunts"];
        string? use = null;
        foreach (var beastUse in uses)
            if (r.TryGetProperty(beastUse, out _))
            {
                if (use is not null)
                    throw Error(file, "recipe: only one of " + string.Join(", ", uses));
                use = beastUse;
            }

        if (use is null)
        {
            // With no beast use, only a Hunt is an error; every other style returns null, and
            // ReadRecipe goes on to read it as an ordinary recipe.
            if (style is not WorkStyle.Hunt)
                return null;

            throw Error(file, "recipe: a Hunt needs \"hunts\", the beast it hunts");
        }

        // These keys are refused for every beast use because the beast's data already supplies
        // inputs, outputs and grazing.
        foreach (var property in new[] { "inputs", "output", "choices", "byproduct", "grazes", "mana", "favouriteFood" })
            if (r.TryGetProperty(property, out _))
                throw Error(file, $"recipe \"{property}\": a recipe that {use} a beast takes that from the beast's data");

        var beast = Name<Beast>(Text(r, file, use), $"{file}, recipe \"{use}\"");
        // _beasts is complete at this point because all beast files are read before any building.
        var info = _beasts[(byte)beast];

        if (use is "hunts")
        {
            // A "hunts" recipe needs the Hunt style, and the beast it names needs a "wild"
            // section; the style is checked first.
            if (style is not WorkStyle.Hunt || info.Wild is null)
                throw style is not WorkStyle.Hunt ? Error(file, "recipe \"hunts\" needs the style Hunt") : Missing("\"wild\"");
            var carcass = info.Carcass ?? throw Missing("\"carcass\"");
            // A hunt has no inputs. Its output is the carcass's first good and its byproduct the
            // second, if any; seconds and radius come from the recipe itself, and the resource is
            // always Game.
            return new Recipe(worker, tool, style, [], carcass.Gives[0], Int(r, file, "seconds") * TicksPerSecond, Int(r, file, "radius"), Resource.Game, null, null, carcass.Gives.Count > 1 ? carcass.Gives[1] : null, 0, 0, beast);
        }

        if (style is not WorkStyle.Workshop)
            throw Error(file, $"recipe \"{use}\" needs the style Workshop");

        // Rearing, butchering and milking take all timing from the beast, so the recipe may not
        // set its own seconds, radius or resource.
        foreach (var property in new[] { "seconds", "radius", "resource" })
            if (r.TryGetProperty(property, out _))
                throw Error(file, $"recipe \"{property}\": a recipe that {use} a beast takes that from the beast's data");

        return use switch
        {
            "rears" => info.Rearing is { } rearing
                ? new Recipe(worker, tool, style, rearing.Feed, info.Good, rearing.WorkTicks, 0, Resource.None, null, null, null, 0, rearing.Grazes, beast)
                : throw Missing("\"rearing\""),
            "butchers" => info.Carcass is not { WorkTicks: > 0 } carcass
                ? throw Missing("\"carcass\" with \"seconds\"")
                : info.Good is not { } good
                    ? throw Missing("\"good\"")
                    : new Recipe(worker, tool, style, [(good, 1)], carcass.Gives[0], carcass.WorkTicks, 0, Resource.None, null, null, carcass.Gives.Count > 1 ? carcass.Gives[1] : null, 0, 0, beast),
            _ => info.Milk is { } milk
                ? new Recipe(worker, tool, style, milk.Feed, milk.Good, milk.WorkTicks, 0, Resource.None, null, null, null, 0, milk.Grazes, beast)
                : throw Missing("\"milk\""),
        };

        // Builds an error for a section the beast's file lacks, naming both the recipe's file and
        // the beast's file.
        InvalidOperationException Missing(string what) => Error(file, $"recipe \"{use}\": beasts/{beast}.json has no {what}");
    }

    /// <summary>A building's recipe, as GameData.md, "Recipes" describes it.</summary>
    Recipe ReadRecipe(JsonElement r, string file)
    {
        // The beast keys are allowed here so that ReadBeastRecipe can pick them up; it then
        // refuses the ordinary keys that do not fit with them.
        Only(r, file, "worker", "style", "tool", "inputs", "output", "choices", "choiceInputs", "count", "byproduct", "mana", "seconds", "radius", "resource", "favouriteFood", "grazes", "rears", "butchers", "milks", "hunts");

        // Maybe gives null when the property is absent, but a present value that is not a Good
        // name throws.
        Good? Maybe(string property) => r.TryGetProperty(property, out var value) ? Name<Good>(value.GetString(), $"{file}, recipe \"{property}\"") : null;

        var tool = Maybe("tool");
        // A tool is optional, but if given, it must be a good flagged as a tool or as a weapon.
        if (tool is { } item && !_goods[(byte)item].Tool && !_goods[(byte)item].Weapon)
            throw Error(file, $"recipe \"tool\": {item} isn't a tool or a weapon");

        // Worker and style are parsed before the beast check, so a bad worker or style is reported
        // even for a beast recipe.
        if (ReadBeastRecipe(r, file, Name<SettlerKind>(Text(r, file, "worker"), $"{file}, recipe \"worker\""), tool, Name<WorkStyle>(Text(r, file, "style"), $"{file}, recipe \"style\"")) is { } beast)
            return beast;

        // Each input must be a two-element [good, count] array; with no "inputs", the recipe
        // consumes nothing.
        var inputs = r.TryGetProperty("inputs", out var inputsProperty)
            ? inputsProperty.EnumerateArray().Select(p =>
            {
                if (p.GetArrayLength() != 2)
                    throw Error(file, "recipe \"inputs\" needs [good, count] pairs");
                return (Name<Good>(p[0].GetString(), $"{file}, recipe \"inputs\""), p[1].GetInt32());
            }).ToList()
            : [];
        var choices = r.TryGetProperty("choices", out var choicesProperty) ? Names<Good>(r, file, "choices") : null;
        Dictionary<Good, IReadOnlyList<(Good, int)>>? choiceInputs = null;
        // Each key of "choiceInputs" must be one of "choices", and its value is read as [good,
        // count] pairs. A "choiceInputs" without "choices" fails on its first key.
        if (r.TryGetProperty("choiceInputs", out var choiceInputsProperty))
        {
            choiceInputs = [];
            foreach (var one in choiceInputsProperty.EnumerateObject())
            {
                var key = Name<Good>(one.Name, $"{file}, recipe \"choiceInputs\"");
                if (choices is null || !choices.Contains(key))
                    throw Error(file, $"recipe \"choiceInputs\": {key} isn't one of its \"choices\"");
                choiceInputs[key] = Pairs(choiceInputsProperty, file, one.Name);
            }
        }

        // count defaults to 1. Int already refuses negatives, so only 0 or a count above 1 with no
        // "output" is refused, e.g. "count": 2 without "output" throws.
        var count = Int(r, file, "count", 1);
        if (count < 1 || (count > 1 && Maybe("output") is null))
            throw Error(file, "recipe \"count\" is how many of its \"output\" a cycle makes: 1 or more");

        // radius, mana and grazes default to 0, and resource to None. The beast slot is null
        // because beast recipes returned earlier.
        return new Recipe(Name<SettlerKind>(Text(r, file, "worker"), $"{file}, recipe \"worker\""), tool, Name<WorkStyle>(Text(r, file, "style"), $"{file}, recipe \"style\""), inputs, Maybe("output"), Int(r, file, "seconds") * TicksPerSecond, Int(r, file, "radius", 0), r.TryGetProperty("resource", out var resourceValue) ? Name<Resource>(resourceValue.GetString(), $"{file}, recipe \"resource\"") : Resource.None, Maybe("favouriteFood"), choices, Maybe("byproduct"), Int(r, file, "mana", 0), Int(r, file, "grazes", 0), null, count, choiceInputs);
    }

    /// <summary>The textures of a terrain, 1 to 4 .png files inside the art folder, or null if it names none.</summary>
    static IReadOnlyList<string>? GroundTextures(JsonElement e, string file)
    {
        if (!e.TryGetProperty("textures", out _))
            return null;

        // Entries that are not strings become "", which the path check below refuses.
        var textures = Array(e, file, "textures").Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : "").ToList();
        if (textures.Count is < 1 or > 4)
            throw Error(file, "\"textures\" needs 1 to 4 images, one per variant");

        foreach (var texture in textures)
            if (texture.Length == 0 || texture.Contains("..") || Path.IsPathRooted(texture) || !texture.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                throw Error(file, $"the texture \"{texture}\" must be a .png inside the art folder");

        return textures;
    }

    /// <summary>
    /// Checks that every member of T has a file. File names that are not members were already
    /// refused by Name when each file was read.
    /// </summary>
    static void Every<T>(Dictionary<string, JsonElement> named, string folder)
        where T : struct, Enum
    {
        foreach (var value in Enum.GetValues<T>())
            if (!named.ContainsKey(value.ToString()))
                throw Error($"{folder}/{value}.json", "is missing");
    }

    /// <summary>
    /// A building's "shape" properties, "work" and "drop" as they were written, gathered into
    /// one object for <see cref="Shapes"/>.
    /// </summary>
    static JsonObject Entry(JsonElement e, string file)
    {
        var entry = new JsonObject();

        if (e.TryGetProperty("shape", out var shape))
        {
            Only(shape, file, "hex", "rect", "tiles", "add", "remove", "door", "class");
            foreach (var property in shape.EnumerateObject())
                entry[property.Name] = JsonNode.Parse(property.Value.GetRawText());
        }

        if (e.TryGetProperty("work", out var work))
        {
            Only(work, file, "at", "facing", "action");
            entry["work"] = JsonNode.Parse(work.GetRawText());
        }

        if (e.TryGetProperty("drop", out var drop))
        {
            Only(drop, file, "at");
            entry["drop"] = JsonNode.Parse(drop.GetRawText());
        }

        return entry;
    }

    /// <summary><paramref name="e"/>'s "color": [red, green, blue], each from 0 to 1.</summary>
    static (float Red, float Green, float Blue) Color(JsonElement e, string file)
    {
        // Components that are not numbers become -1, so they fail the 0-to-1 range check. For
        // example, [0.2, 0.5, 1] passes, and [0.2, 0.5] or [0, 0, 2] is refused.
        var components = Array(e, file, "color").Select(v => v.ValueKind == JsonValueKind.Number ? v.GetSingle() : -1).ToArray();
        return components.Length != 3 || components.Any(c => c is < 0 or > 1)
            ? throw Error(file, "\"color\" needs [red, green, blue], each from 0 to 1")
            : (components[0], components[1], components[2]);
    }

    /// <summary>The member of <typeparamref name="T"/> spelled exactly <paramref name="name"/>.</summary>
    static T Name<T>(string name, string where)
        where T : struct, Enum =>
        Enum.TryParse<T>(name, out var value) && value.ToString() == name
            ? value
            : throw Error(where, $"\"{name}\" is no {typeof(T).Name}");

    /// <summary>
    /// A null or non-string entry becomes "", which Name refuses.
    /// </summary>
    static T[] Names<T>(JsonElement e, string file, string property)
        where T : struct, Enum =>
        [.. Array(e, file, property).Select(v => Name<T>(v.GetString() ?? "", $"{file}, \"{property}\""))];

    /// <summary>
    /// Also refuses anything that is not a JSON object. The message lists the allowed keys without
    /// "schema", since "schema" is checked apart from the other keys.
    /// </summary>
    static void Only(JsonElement e, string file, params string[] allowed)
    {
        if (e.ValueKind is not JsonValueKind.Object)
            throw Error(file, "expected an object");

        foreach (var property in e.EnumerateObject())
            if (!allowed.Contains(property.Name))
                throw Error(file, $"unknown property \"{property.Name}\" (expected {string.Join(", ", allowed.Where(a => a is not "schema"))})");
    }

    /// <summary>
    /// The fallback applies only when the property is absent; a property that is present but null,
    /// fractional, too large for an int or negative throws even when a fallback is given.
    /// </summary>
    static int Int(JsonElement e, string file, string property, int? fallback = null)
    {
        if (!e.TryGetProperty(property, out var value))
            return fallback ?? throw Error(file, $"\"{property}\" is missing");
        return value is { ValueKind: JsonValueKind.Number } && value.TryGetInt32(out var n) && n >= 0
            ? n
            : throw Error(file, $"\"{property}\" must be a whole number, 0 or more");
    }

    /// <summary>
    /// An absent flag reads as false; a present value that is not true or false throws.
    /// </summary>
    static bool Flag(JsonElement e, string file, string property) =>
        e.TryGetProperty(property, out var value) &&
        (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ? throw Error(file, $"\"{property}\" must be true or false") : value.GetBoolean());

    /// <summary>
    /// A missing property and a non-string value throw the same error.
    /// </summary>
    static string Text(JsonElement e, string file, string property) =>
        e.TryGetProperty(property, out var value) && value.ValueKind is JsonValueKind.String
            ? value.GetString()!
            : throw Error(file, $"\"{property}\" must be text");

    static JsonElement Object(JsonElement e, string file, string property) =>
        e.TryGetProperty(property, out var value) && value.ValueKind is JsonValueKind.Object
            ? value
            : throw Error(file, $"\"{property}\" must be an object");

    /// <summary>
    /// The list is enumerated lazily, so errors thrown in a caller's Select show up only when the
    /// result is enumerated, as ToArray or a collection expression does here.
    /// </summary>
    static IEnumerable<JsonElement> Array(JsonElement e, string file, string property) =>
        e.TryGetProperty(property, out var value) && value.ValueKind is JsonValueKind.Array
            ? value.EnumerateArray()
            : throw Error(file, $"\"{property}\" must be a list");

    /// <summary>The start of the resource names of the data files compiled into the assembly.</summary>
    const string Prefix = "Settlings.Shared.Data.";

    /// <summary>The game's ticks in a second.</summary>
    const int TicksPerSecond = 14;

    /// <summary>
    /// Every data error goes through here, so each message begins "Game data," followed by the
    /// file, or the file and property, where it was found.
    /// </summary>
    static InvalidOperationException Error(string where, string message) =>
        new($"Game data, {where}: {message}");
}
