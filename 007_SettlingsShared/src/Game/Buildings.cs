using System.Text.Json;
using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

/// <summary>
/// A building footprint: the tiles it covers as offsets from its door, and its reach.
/// </summary>
public sealed record BuildingShape(IReadOnlyList<HexCoord> Tiles, int Reach)
{
    /// <summary>The footprint placed at <c>door</c>, turned about it by <c>turn</c> steps.</summary>
    public IEnumerable<HexCoord> At(HexCoord door, int turn = 0)
    {
        // A turn of zero skips Turned and adds each offset to the door unchanged.
        foreach (var offset in Tiles)
            yield return door + (turn == 0 ? offset : offset.Turned(turn));
    }
}

/// <summary>A spot a worker stands at: its offset, whether he faces left,
/// and the action he performs there.</summary>
public sealed record WorkPoint(HexCoord Offset, bool FacesLeft, string Action);

/// <summary>A post in a building's yard, optionally tied to a settler kind.</summary>
public sealed record BuildingPost(float X, float Z, float Height, SettlerKind? Kind,
                                  float Facing, bool Window) : IPost
{
    /// <summary>
    /// Reads a list of posts from JSON; <c>file</c> names the source in error messages.
    /// </summary>
    internal static IReadOnlyList<BuildingPost> Read(JsonElement e, string file)
    {
        var posts = new List<BuildingPost>();
        foreach (var p in e.EnumerateArray())
        {
            // Any key outside the five known names is rejected, so a misspelt key fails loudly
            // instead of being ignored.
            foreach (var key in p.EnumerateObject())
                if (key.Name is not ("at" or "height" or "kind" or "facing" or "window"))
                    throw new InvalidOperationException($"{file}: a post has no \"{key.Name}\"");
            // "at" must be exactly two numbers, read as X then Z.
            if (!p.TryGetProperty("at", out var at) || at.GetArrayLength() != 2)
                throw new InvalidOperationException($"{file}: a post needs \"at\": [east, south]");
            // A missing height or facing defaults to 0, which passes the range check.
            var height = p.TryGetProperty("height", out var h) ? h.GetSingle() : 0f;
            var facing = p.TryGetProperty("facing", out var f) ? f.GetSingle() : 0f;
            // Written as negated in-range checks so a NaN height or facing fails both comparisons
            // and is rejected. Height must lie in [0, 1000) and facing in [0, 360), so 360 itself
            // is refused.
            if (!(height >= 0f && height < 1000f) || !(facing >= 0f && facing < 360f))
                throw new InvalidOperationException(
                    $"{file}: a post's height {height} or facing {facing} is out of range");
            // The kind is parsed ignoring case, and an unknown name makes Enum.Parse throw.
            posts.Add(new BuildingPost(at[0].GetSingle(), at[1].GetSingle(), height,
                p.TryGetProperty("kind", out var kind) ? Enum.Parse<SettlerKind>(kind.GetString()!, true) : null,
                facing, p.TryGetProperty("window", out var w) && w.GetBoolean()));
        }
        return posts;
    }
}
