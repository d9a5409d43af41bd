using System.Collections.Generic;
using Godot;

namespace Settlings.Client;

/// <summary>
/// Pictures from the client's art folder, by their path inside it, each read once: from the
/// project's imported art if it is there, otherwise from the folder on disc. A missing picture is
/// null and stays missing.
/// </summary>
public static class ArtTextures
{
    /// <summary>The art folder on disc (client/art).</summary>
    public static string Folder => ProjectSettings.GlobalizePath("res://art");

    static readonly Dictionary<string, Texture2D?> _textures = [];

    public static Texture2D? Get(string path)
    {
        if (_textures.TryGetValue(path, out var known)) return known;
        Texture2D? texture = null;
        if (ResourceLoader.Exists("res://art/" + path, ""))
            texture = ResourceLoader.Load<Texture2D>("res://art/" + path);
        else if (System.IO.File.Exists(System.IO.Path.Combine(Folder, path))
            && Image.LoadFromFile(System.IO.Path.Combine(Folder, path)) is { } image && !image.IsEmpty())
            texture = ImageTexture.CreateFromImage(image);
        return _textures[path] = texture;
    }

    /// <summary>Drops a path, so the picture is read again on the next <see cref="Get"/>.</summary>
    public static void Forget(string path) => _textures.Remove(path);
}
