using System.Text.Json;
using Settlings.Shared.Game;

namespace Settlings.Client.Core;

/// <summary>The animation table of a figure's model: its poses by name, the rows they play,
/// and the worn things a look is built from.</summary>
public sealed class FigureSheet
{
    /// <summary>One pose in the table: <see cref="Row"/> and the <see cref="Rows"/> after it,
    /// played at the sheet's rate and held on the last row, <see cref="Loop"/> saying
    /// otherwise.</summary>
    public readonly record struct Animation(string Name, int Row, int Rows, bool Loop);

    readonly Dictionary<string, Animation> _animations = new(StringComparer.Ordinal);

    string[]? _idles;

    /// <summary>How many vertices every animation stretches through.</summary>
    public int Vertices { get; private init; }

    /// <summary>The triangles a pose mesh must come back with.</summary>
    public int Triangles { get; private init; }

    /// <summary>The height of the atlas the table indexes into.</summary>
    public int Rows { get; private init; }

    /// <summary>Rows played each second.</summary>
    public float RowsPerSecond { get; private init; }

    /// <summary>How tall a figure stands, measured against the terrain.</summary>
    public float Height { get; private init; }

    /// <summary>How far a figure shines before the dark has it, against the terrain.</summary>
    public float PlayerLight { get; private init; }

    /// <summary>How far back of centre the figure stands; zero when the sheet gives none.</summary>
    public float Back { get; private init; }

    /// <summary>What a figure's hat may be.</summary>
    public IReadOnlyList<string> Hats { get; private init; } = [];

    /// <summary>What a figure may carry on its back.</summary>
    public IReadOnlyList<string> Extras { get; private init; } = [];

    /// <summary>What a figure may wear.</summary>
    public IReadOnlyList<string> Outfits { get; private init; } = [];

    public IReadOnlyCollection<Animation> Animations => _animations.Values;

    public static FigureSheet Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var sheet = new FigureSheet
        {
            Vertices = root.GetProperty("vertices").GetInt32(),
            Triangles = root.GetProperty("triangles").GetInt32(),
            Rows = root.GetProperty("rows").GetInt32(),
            RowsPerSecond = root.GetProperty("rows_per_second").GetSingle(),
            Height = root.GetProperty("height").GetSingle(),
            PlayerLight = root.GetProperty("player_light").GetSingle(),
            Back = root.TryGetProperty("back", out var back) ? back.GetSingle() : 0,
            Hats = Names(root, "hats", 15),
            Extras = Names(root, "extras", 3),
            Outfits = Names(root, "outfits", 16),
        };
        foreach (var item in root.GetProperty("animations").EnumerateArray())
        {
            var animation = new Animation(
                item.GetProperty("name").GetString()!,
                item.GetProperty("row").GetInt32(),
                item.GetProperty("rows").GetInt32(),
                item.GetProperty("loop").GetBoolean());
            // Each animation must lie wholly inside the atlas, since At indexes rows from Row to
            // Row + Rows - 1 with no further check.
            if (animation.Rows < 1 || animation.Row < 0 || animation.Row + animation.Rows > sheet.Rows)
                throw new FormatException("animation " + animation.Name + " runs outside the table");
            // A repeated name replaces the earlier entry, so the last one in the sheet wins.
            sheet._animations[animation.Name] = animation;
        }
        if (sheet._animations.Count == 0)
            throw new FormatException("a figure needs an animation");
        return sheet;
    }

    /// <summary>One of the sheet's lists of worn things, at most <paramref name="most"/> long;
    /// none when the sheet leaves it out.</summary>
    static string[] Names(JsonElement root, string property, int most)
    {
        if (!root.TryGetProperty(property, out var element))
            return [];
        var names = element.EnumerateArray().Select(item => item.GetString()!).ToArray();
        // The caps keep each field inside its bits in Look: 15 hats plus one for none fit four
        // bits, 16 outfits fit the next four.
        if (names.Length > most) throw new FormatException($"{names.Length} {property}: a figure's look has room for {most}");
        return names;
    }

    public bool Has(string name) => _animations.ContainsKey(name);

    /// <summary>The look as bits: the hat's place plus one in the low four, the outfit's place
    /// in the next four, and a bit from the ninth up for each extra found.</summary>
    public int Look(string hat, string outfit, params ReadOnlySpan<string> extras)
    {
        // Hat index plus one gives 0 for an unknown hat, so a look of 0 in the low four bits means
        // bare; the outfit falls back to place 0. With hat place 2 and outfit place 3 the value is
        // 3 + 48 = 51.
        var look = Index(Hats, hat) + 1 + 16 * Math.Max(0, Index(Outfits, outfit));
        foreach (var extra in extras)
        {
            var at = Index(Extras, extra);
            // Extras take bits from 0x100 up, so the three allowed extras land in 0x100, 0x200 and
            // 0x400; an unknown or empty name sets no bit.
            if (at >= 0) look |= 0x100 << at;
        }
        return look;
    }

    static int Index(IReadOnlyList<string> names, string name)
    {
        for (var at = 0; at < names.Count; at++)
            if (names[at] == name) return at;
        return -1;
    }

    /// <summary>The look of a settler: its faction picks the headwear, its kind the outfit,
    /// apron and quiver; soldiers wear a helm of their faction, field hands straw, the temple
    /// goes bare, and forge and temple folk and every third id wear a beard. An unknown kind
    /// wears the <c>plain</c> outfit.</summary>
    public int Look(Faction faction, SettlerKind kind, int id)
    {
        var factionStyle = faction switch { Faction.Steppe => "steppe", Faction.Desert => "desert", _ => "forest" };
        var hat = faction switch { Faction.Steppe => "fur", Faction.Desert => "turban", _ => "cap" };
        var (outfit, apron, quiver) = kind switch
        {
            SettlerKind.Woodcutter or SettlerKind.Sawyer => ("woods", false, false),
            SettlerKind.Hunter or SettlerKind.Trapper => ("woods", false, true),
            SettlerKind.Builder or SettlerKind.Miner or SettlerKind.Stonecutter or
                SettlerKind.Digger or SettlerKind.Pioneer => ("labour", false, false),
            SettlerKind.Smelter or SettlerKind.Toolsmith or SettlerKind.Weaponsmith =>
                ("forge", true, false),
            SettlerKind.Baker or SettlerKind.Cook or SettlerKind.Butcher or SettlerKind.Brewer or
                SettlerKind.Fermenter =>
                ("kitchen", true, false),
            SettlerKind.Farmer or SettlerKind.Fisher or SettlerKind.Forester or
                SettlerKind.Rancher or SettlerKind.Beekeeper =>
                ("field", false, false),
            SettlerKind.Swordsman or SettlerKind.CaravanSwordsman =>
                ("soldier", false, false),
            SettlerKind.Bowman or SettlerKind.HorseArcher or SettlerKind.CaravanArcher =>
                ("archer", false, true),
            SettlerKind.Priest or SettlerKind.TempleServant => ("temple", false, false),
            SettlerKind.Trader or SettlerKind.Scout => ("travel", false, false),
            _ => ("plain", false, false),
        };
        // Soldiers, field hands and temple folk override the faction headwear. Only soldiers keep
        // their faction, as a helm.
        hat = outfit switch { "soldier" => "helm-" + factionStyle, "field" => "straw", "temple" => "bare", _ => hat };
        // An id divisible by three always gets a beard, id 0 included.
        var beard = outfit is "forge" or "temple" || id % 3 == 0;
        // Empty strings stand for an absent extra; Look finds no match for them and sets no bit.
        return Look(hat, outfit, apron ? "apron" : "", quiver ? "quiver" : "", beard ? "beard" : "");
    }

    /// <summary>Seconds one animation stands – its rows at the sheet's rate – or nothing when
    /// the table has no such name.</summary>
    public float Seconds(string name) =>
        _animations.TryGetValue(name, out var animation) ? animation.Rows / RowsPerSecond : 0f;

    /// <summary>The two rows to interpolate between, with the fraction carried into the second:
    /// an unknown name plays <c>idle</c> or else the first animation; looping animations wrap
    /// back to their first row, one-shots hold their last.</summary>
    public (int From, int To, float Weight) At(string name, float seconds)
    {
        // An unknown name falls back to idle and then to some animation; Parse guarantees the
        // table is never empty, so First cannot throw.
        if (!_animations.TryGetValue(name, out var animation)
            && !_animations.TryGetValue("idle", out animation))
            animation = _animations.Values.First();
        // Negative times are clamped to zero so the row index is never negative. At 10 rows a
        // second, 1.25 seconds gives row offset 12 and weight 0.25.
        var frames = MathF.Max(0, seconds) * RowsPerSecond;
        var at = (int)frames;
        var weight = frames - at;
        // Looping poses wrap both rows, so the last row blends back into the first.
        if (animation.Loop)
            return (animation.Row + at % animation.Rows,
                    animation.Row + (at + 1) % animation.Rows, weight);
        // A one-shot at or past its last row holds it with no blend, so it never reads a row
        // belonging to the next animation.
        if (at >= animation.Rows - 1)
            return (animation.Row + animation.Rows - 1, animation.Row + animation.Rows - 1, 0);
        return (animation.Row + at, animation.Row + at + 1, weight);
    }

    /// <summary>The animation a settler plays and the tool in its hands: armed kinds keep
    /// their weapon throughout, the horse archer rides, walking and resting come before
    /// each kind's work.</summary>
    public static (string Animation, FigureTool Tool) Motion(
        SettlerKind kind, SettlerTask task, bool walking, bool carrying, bool working)
    {
        var tool = kind switch
        {
            SettlerKind.Swordsman or SettlerKind.CaravanSwordsman => FigureTool.Sword,
            SettlerKind.Bowman or SettlerKind.Hunter or SettlerKind.HorseArcher or
                SettlerKind.CaravanArcher or SettlerKind.Trapper => FigureTool.Bow,
            _ => FigureTool.None,
        };
        // The horse archer is handled before walking, so it rides whether moving or not.
        if (kind == SettlerKind.HorseArcher) return (working ? "ride-shoot" : "ride", tool);
        // Walking takes precedence over work, so a working flag is ignored while moving.
        if (walking) return (carrying ? "carry" : "walk", tool);
        if (!working) return ("idle", tool);
        return kind switch
        {
            SettlerKind.Woodcutter or SettlerKind.Butcher => ("chop", FigureTool.Axe),
            SettlerKind.Miner or SettlerKind.Stonecutter => ("swing", FigureTool.Pickaxe),
            SettlerKind.Sawyer => ("saw", FigureTool.Saw),
            SettlerKind.Builder when task == SettlerTask.Build => ("build", FigureTool.Hammer),
            SettlerKind.Builder or SettlerKind.Toolsmith or
                SettlerKind.Weaponsmith => ("hammer", FigureTool.Hammer),
            SettlerKind.Digger or SettlerKind.Pioneer => ("dig", FigureTool.Shovel),
            SettlerKind.Farmer => task == SettlerTask.Plant
                ? ("sow", FigureTool.None)
                : ("reap", FigureTool.Scythe),
            SettlerKind.Forester => ("sow", FigureTool.None),
            SettlerKind.Fisher => ("fish", FigureTool.Rod),
            SettlerKind.Baker or SettlerKind.Cook or SettlerKind.Smelter or
                SettlerKind.Brewer or
                SettlerKind.Fermenter => ("stir", FigureTool.Paddle),
            SettlerKind.Rancher or SettlerKind.Beekeeper
                => ("pickup", FigureTool.None),
            SettlerKind.Priest or SettlerKind.TempleServant => ("cast", FigureTool.None),
            SettlerKind.Swordsman or SettlerKind.CaravanSwordsman => ("slash", FigureTool.Sword),
            SettlerKind.Bowman or SettlerKind.Hunter or SettlerKind.HorseArcher or
                SettlerKind.CaravanArcher or SettlerKind.Trapper => ("shoot", FigureTool.Bow),
            _ => ("pickup", FigureTool.None),
        };
    }

    /// <summary>The idle variations – the animations named <c>idle-…</c> – in ordinal order.</summary>
    public string[] Idles =>
        _idles ??= _animations.Keys
            .Where(k => k.StartsWith("idle-", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .ToArray();

    /// <summary>What a resting figure plays and how far into it: each figure keeps its own
    /// period, and at the start of each a figure with free hands may play one of the idle
    /// variations once; otherwise, and once that ends, the plain idle.</summary>
    public (string Animation, float Seconds) Idling(int id, float seconds, bool handsFree)
    {
        // Each id gets its own period from 12 to 26 seconds, fixed for that id, so figures
        // standing together do not start their idle variations in step.
        var period = 12f + (uint)(id * 2654435761L >> 20) % 15u;
        var cycle = (int)MathF.Floor(seconds / period);
        var into = seconds - cycle * period;
        // Mixing the cycle number into the hash changes the pick every period while staying the
        // same for the same id and cycle, so repeated calls within one period agree.
        var hash = (uint)(id * 73856093 ^ cycle * 19349663);
        hash = (hash ^ hash >> 13) * 1274126177u;
        var idles = Idles;
        // The pick runs over one more slot than there are variations; landing on that slot, or
        // having busy hands, means the plain idle.
        var pick = handsFree && idles.Length != 0 ? (int)((hash >> 8) % (uint)(idles.Length + 1)) : idles.Length;
        var name = pick < idles.Length ? idles[pick] : "idle";
        // Once a variation's length has passed within the period, the figure returns to the plain
        // idle from its start until the next period.
        return into < Seconds(name) ? (name, into) : ("idle", into - Seconds(name));
    }

    /// <summary>The animations every figure sheet is expected to hold.</summary>
    public static readonly string[] Required =
    [
        "idle", "walk", "carry", "chop", "saw", "hammer", "dig", "sow", "reap", "fish",
        "stir", "pickup", "cast", "slash", "shoot", "ride", "ride-shoot", "build", "swing",
    ];
}
