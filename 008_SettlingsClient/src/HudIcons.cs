using Godot;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// <summary>A shared cache of the game's PNG icons: each is loaded from
/// `res://icons/&lt;folder&gt;/&lt;name&gt;.png`, or reported missing as
/// null (cached too).</summary>
public static class HudIcons
{
    /// <summary>
    /// The cache is never cleared, so every texture loaded here stays referenced for the whole
    /// process.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Cache = new();

    public static Texture2D? Get(string folder, string name)
    {
        var path = $"res://icons/{folder}/{name}.png";
        // A missing file is cached as null too, so a missing icon is looked up with ResourceLoader
        // only once; the path string itself is the cache key.
        if (!Cache.TryGetValue(path, out var texture))
            Cache[path] = texture = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        return texture;
    }

    /// <summary>The menu artwork for a building type.</summary>
    public static Texture2D? Building(BuildingType type) => Get("buildings", type.ToString());
}
