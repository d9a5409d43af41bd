using System;
using System.Threading.Tasks;

using Godot;
using Godot.Collections;

using Settlings.Client.Core;
using Settlings.Shared.Grid;

namespace Settlings.Client;

// The ground's look per terrain and level: loaded art where a terrain names it, painted otherwise, plus a slope map for every layer.
public static class GroundTextures
{
    private const int PaintedSize = 256;

    private static Texture2DArray? _array;
    private static Texture2DArray? _relief;

    public static Texture2DArray Array
    {
        get
        {
            if (_array is null) Build();
            return _array!;
        }
    }

    // The slope maps derived from each layer's alpha heights.
    public static Texture2DArray Relief
    {
        get
        {
            if (_relief is null) Build();
            return _relief!;
        }
    }

    // A slope map of the image's alpha heights: red holds the east-west gradient, green the north-south one, wrapping at the edges.
    internal static Image Slopes(Image image, int size)
    {
        var bytes = image.GetData();

        // A texel's height, read from the alpha channel, wrapping at the edges.
        float Height(int x, int y) => bytes[(((y + size) % size) * size + (x + size) % size) * 4 + 3] / 255.0f;

        var output = new byte[size * size * 4];

        // A Sobel gradient along each axis, centred on 127.5.
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Columns right minus columns left with weights 1, 2, 1; on flat ground this is 0
                // and the channel stores 127.
                var west = Height(x + 1, y - 1) + 2.0f * Height(x + 1, y) + Height(x + 1, y + 1) - Height(x - 1, y - 1) - 2.0f * Height(x - 1, y) - Height(x - 1, y + 1);
                var north = Height(x - 1, y + 1) + 2.0f * Height(x, y + 1) + Height(x + 1, y + 1) - Height(x - 1, y - 1) - 2.0f * Height(x, y - 1) - Height(x + 1, y - 1);
                var index = (y * size + x) * 4;
                // A gradient of ±1 reaches 0 or 255; steeper slopes clip at the clamp.
                output[index + 0] = (byte)Math.Clamp(127.5f + west * 127.5f, 0, 255); // R: West.
                output[index + 1] = (byte)Math.Clamp(127.5f + north * 127.5f, 0, 255); // G: North.
                // Blue and alpha are fixed at full; only red and green carry slope.
                output[index + 2] = 255;
                output[index + 3] = 255;
            }
        }

        var layer = Image.CreateFromData(size, size, false, Image.Format.Rgba8, output);
        layer.GenerateMipmaps(false);
        return layer;
    }

    private static void Build()
    {
        var terrains = TerrainRules.All;

        // Terrains that name textures load them, cycling through the names for the four levels; the size is the largest one loaded.
        var loaded = new Image[GroundLook.LayerCount];
        var size = 0;
        foreach (var terrain in terrains)
        {
            var textures = TerrainRules.Info(terrain).Textures;
            if (textures is not null && textures.Count > 0)
            {
                // Each terrain takes four layers; with two names the levels use them as 0, 1, 0,
                // 1.
                for (var level = 0; level < GroundLook.Variants; level++)
                {
                    var image = Load(textures[level % textures.Count]);
                    loaded[GroundLook.Layer(terrain, level)] = image;
                    // A missing file leaves its layer null, to be painted, and does not count
                    // toward the size.
                    if (image is not null) size = Math.Max(size, Math.Max(image.GetWidth(), image.GetHeight()));
                }
            }
        }
        // With no art loaded at all, every layer is painted at 256 pixels.
        if (size == 0) size = PaintedSize;

        var painted = new byte[GroundLook.LayerCount][];
        Parallel.For(0, GroundLook.LayerCount, layer =>
        {
            // Layer index is terrain times four plus level, matching the loading loop; each task
            // writes only its own slot, so the array needs no lock.
            if (loaded[layer] is null) painted[layer] = GroundLook.Paint(terrains[layer / GroundLook.Variants], layer % GroundLook.Variants, size);
        });

        var images = new Godot.Collections.Array<Godot.Image>();
        var slopes = new Godot.Image[GroundLook.LayerCount];

        // Every layer is brought to RGBA8 at the common size first, since the slope maps read it.
        var ready = new Godot.Image[GroundLook.LayerCount];
        for (var layer = 0; layer < GroundLook.LayerCount; layer++)
        {
            var image = loaded[layer] ?? Godot.Image.CreateFromData(size, size, false, Image.Format.Rgba8, painted[layer]);
            // Slopes reads four bytes per texel, so every layer must be RGBA8 and exactly size by
            // size before slopes are taken.
            if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
            if (image.GetWidth() != size || image.GetHeight() != size) image.Resize(size, size, Image.Interpolation.Lanczos);
            ready[layer] = image;
        }

        // The slope maps, one per layer, computed in parallel.
        Parallel.For(0, GroundLook.LayerCount, layer => { slopes[layer] = Slopes(ready[layer], size); });

        var slopeImages = new Godot.Collections.Array<Godot.Image>();
        for (var layer = 0; layer < GroundLook.LayerCount; layer++)
        {
            // Mipmaps are made after the slopes are read, so the byte data Slopes indexes holds
            // only the full-size level.
            ready[layer].GenerateMipmaps(false);
            images.Add(ready[layer]);
            slopeImages.Add(slopes[layer]);
        }

        _array = new Texture2DArray();
        // A texture array needs all layers in one size and format, which the preparation loop
        // ensures.
        _array.CreateFromImages(images);
        _relief = new Texture2DArray();
        _relief.CreateFromImages(slopeImages);
    }

    // From the project's imported art if it is there, otherwise from the art folder on disc.
    private static Godot.Image? Load(string path)
    {
        var inProject = "res://art/" + path;
        if (ResourceLoader.Exists(inProject, ""))
        {
            // Reuse shares an already-loaded texture instead of loading it again.
            var texture = ResourceLoader.Load<Texture2D>(inProject, cacheMode: ResourceLoader.CacheMode.Reuse);
            if (texture is not null)
            {
                var taken = texture.GetImage();
                if (taken.IsCompressed()) taken.Decompress();
                return taken;
            }
        }

        var file = System.IO.Path.Combine(ArtTextures.Folder, path);
        if (System.IO.File.Exists(file))
        {
            var image = Godot.Image.LoadFromFile(file);
            if (image is not null && !image.IsEmpty()) return image;
        }

        GD.PushWarning("Ground texture " + path + " not found: a stand-in is painted");
        // Null tells Build to paint this layer.
        return null;
    }
}
