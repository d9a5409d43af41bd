using System.Text.Json;

namespace Settlings.Shared.Game;

/// <summary>
/// A Building's art: the image each construction stage is drawn with, the point the drawn
/// image sits at relative to the Building and its scale, the posts Settlers are drawn at,
/// and the images the finished Building shows depending on how many occupy it.
/// </summary>
public sealed record BuildingArt(System.Collections.Generic.IReadOnlyDictionary<string, string> Stages, (float X, float Y) Anchor, float Scale, System.Collections.Generic.IReadOnlyList<ArtPost> Posts, System.Collections.Generic.IReadOnlyList<(int From, string Sprite)> Occupied)
{
    /// <summary>The stages a Building is drawn at. Finished is the stage it is raised to.</summary>
    public const string Site = "site", Half = "half", Finished = "finished";

    /// <summary>The stage names a "stages" object may use.</summary>
    public static readonly string[] StageNames = [Site, Half, Finished];

    /// <summary>
    /// The image a stage is drawn with; a half-built Building without one of its own falls
    /// back on the site's image, otherwise null.
    /// </summary>
    public string Sprite(string stage) =>
        Stages.TryGetValue(stage, out var s) ? s :
        stage == Finished ? null :
        stage == Half && Stages.TryGetValue(Site, out var marked) ? marked : null;

    /// <summary>
    /// The image the finished Building shows with this many occupants: the entry with the
    /// highest threshold not above the count, or the finished stage's image if none applies.
    /// </summary>
    public string FinishedWith(int occupants)
    {
        // Thresholds of zero or below never win, since best starts at 0, so an entry needs from of
        // at least 1 to apply.
        string drawing = null;
        int best = 0;
        foreach (var (from, sprite) in Occupied)
            if (from <= occupants && from > best)
            {
                (best, drawing) = (from, sprite);
            }

        // With no matching entry this is the finished stage's image, which has no fallback and may
        // be null.
        return drawing ?? Sprite(Finished);
    }

    internal static BuildingArt Read(JsonElement e, string file)
    {
        foreach (var part in e.EnumerateObject())
        {
            // Unknown keys are rejected rather than ignored, so a misspelt field fails loudly
            // instead of silently taking its default.
            if (part.Name is not ("stages" or "anchor" or "scale" or "posts" or "occupied"))
                throw new InvalidOperationException($"{file}: \"art\" has no \"{part.Name}\"");
        }

        var stages = new System.Collections.Generic.Dictionary<string, string>();
        if (e.TryGetProperty("stages", out var names))
        {
            foreach (var stage in names.EnumerateObject())
            {
                if (!StageNames.Contains(stage.Name))
                    throw new InvalidOperationException(
                        $"{file}: \"{stage.Name}\" is no stage ({string.Join(", ", StageNames)})");

                // A JSON null becomes empty and is then rejected with the other empty images.
                var image = stage.Value.GetString() ?? "";
                // Rejecting "..", rooted paths and empty names keeps every image inside the art
                // folder.
                if (image.Length == 0 || image.Contains("..") || System.IO.Path.IsPathRooted(image))
                    throw new InvalidOperationException(
                        $"{file}: the {stage.Name} image \"{image}\" must be a path inside the art folder");

                stages[stage.Name] = image;
            }
        }

        (float, float) anchor = e.TryGetProperty("anchor", out var a) && a.GetArrayLength() == 2
            ? (a[0].GetSingle(), a[1].GetSingle())
            : (0f, 0f);

        var scale = e.TryGetProperty("scale", out var s) ? s.GetSingle() : 1f;
        // Also rejects NaN, since NaN fails both comparisons.
        if (scale is not (> 0 and < 100))
            throw new InvalidOperationException($"{file}: the art's scale {scale} is out of range");

        var posts = new System.Collections.Generic.List<ArtPost>();
        if (e.TryGetProperty("posts", out var ps))
        {
            foreach (var p in ps.EnumerateArray())
            {
                // "at" must hold at least two numbers; extra entries are ignored and a missing one
                // throws.
                posts.Add(new ArtPost(
                    (p.GetProperty("at")[0].GetSingle(), p.GetProperty("at")[1].GetSingle()),
                    p.TryGetProperty("kind", out var k) ? System.Enum.Parse<SettlerKind>(k.GetString(), true) : null,
                    p.TryGetProperty("facing", out var f) && f.GetString() == "left"));
            }
        }

        var occupied = new System.Collections.Generic.List<(int From, string Sprite)>();
        if (e.TryGetProperty("occupied", out var seats))
        {
            // Entries are kept in file order, so the highest-threshold choice happens at lookup
            // time and not here.
            foreach (var seat in seats.EnumerateArray())
                occupied.Add((seat.GetProperty("from").GetInt32(), seat.GetProperty("sprite").GetString()));
        }

        return new BuildingArt(stages, anchor, scale, posts, occupied);
    }
}
