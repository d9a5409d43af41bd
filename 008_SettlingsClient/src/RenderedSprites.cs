using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Settlings.Shared.Grid;

namespace Settlings.Client;

/// <summary>A carrier's rendered animation atlas: the picture, the mask that recolours it, and where each pose holds its load.</summary>
public sealed class RenderedSprites
{
    public const int WalkFrames = 8;

    /// <summary>
    /// Column layout: idle, then eight walk frames, then the carry frames after them.
    /// </summary>
    public const int Idle      = 0;
    public const int WalkFirst = 1;
    public const int CarryFirst = 1 + WalkFrames;

    /// <summary>
    /// The shader that cuts a cell out of the atlas and tints the masked parts in the draw's colour.
    /// </summary>
    /// <remarks>
    /// Only the mask's marks change hue, and their shading with them; the alpha comes from the atlas and the draw's colour together.
    /// </remarks>
    private const string ShaderCode = """
    shader_type canvas_item;

    uniform sampler2D mask_tex : filter_linear_mipmap;
    uniform vec2 grid;

    varying vec4 tint;

    void vertex() {
        tint = COLOR;
        UV = (UV + INSTANCE_CUSTOM.xy) / grid;
    }

    void fragment() {
        vec4 c = texture(TEXTURE, UV);
        float m = texture(mask_tex, UV).r;
        COLOR = vec4(mix(c.rgb, c.rgb * tint.rgb * 1.35, m), c.a * tint.a);
    }
    """;

    /// <summary>The atlas everything of this carrier is cut from.</summary>
    public Texture2D Atlas { get; }

    /// <summary>The material for drawing this carrier: the atlas, and recolouring where the mask says.</summary>
    public ShaderMaterial Material { get; }

    public int Columns { get; }
    public int Rows    { get; }

    /// <summary>The cell's size within the atlas, in pixels: what turns the draw's screen size back into the artwork's own scale.</summary>
    public Vector2 Cell { get; }

    /// <summary>The draw point's position in that cell, in pixels, as the manifest gives it.</summary>
    public Vector2 Origin { get; }

    private RenderedSprites(string dir)
    {
        Atlas = Load(Path.Combine(dir, "carrier.png"));

        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "carrier.json")));
        var root = manifest.RootElement;
        Cell   = new Vector2(root.GetProperty("cell")[0].GetSingle(), root.GetProperty("cell")[1].GetSingle());
        Origin = new Vector2(root.GetProperty("origin")[0].GetSingle(), root.GetProperty("origin")[1].GetSingle());

        // Row and column names in manifest order; the anchor keys and the grid uniform both depend
        // on this order.
        var rows    = root.GetProperty("rows").EnumerateArray().Select(r => r.GetString()!).ToList();
        var columns = root.GetProperty("columns").EnumerateArray().Select(c => c.GetString()!).ToList();
        Rows    = rows.Count;
        Columns = columns.Count;

        // The manifest keys each anchor as "row/column" by name; here it becomes the cell it means. An optional third element of 1 marks the load as
        // drawn backwards.
        foreach (var entry in root.GetProperty("loadAnchors").EnumerateObject())
        {
            var parts = entry.Name.Split('/');
            // A name not in the lists gives -1 from IndexOf, which is stored as is; a key with no
            // slash throws IndexOutOfRangeException, which TryLoad does not catch.
            _loads[(rows.IndexOf(parts[0]), columns.IndexOf(parts[1]))] = (
                new Vector2(entry.Value[0].GetSingle(), entry.Value[1].GetSingle()),
                entry.Value.GetArrayLength() > 2 && entry.Value[2].GetInt32() == 1
            );
        }

        Material = new ShaderMaterial { Shader = new Shader { Code = ShaderCode } };
        Material.SetShaderParameter("mask_tex", Load(Path.Combine(dir, "carrier-mask.png")));
        // The shader divides UV plus the instance's cell offset by this grid, so each instance
        // draws one cell.
        Material.SetShaderParameter("grid", new Vector2(Columns, Rows));
    }

    /// <summary>Where in the atlas the load pose's hands are, keyed as (row, column) in the manifest's own order.</summary>
    private readonly Dictionary<(int Row, int Column), (Vector2 Point, bool Backwards)> _loads = new();

    /// <param name="dir">The folder with <c>carrier.png</c>, <c>carrier-mask.png</c> and <c>carrier.json</c>.</param>
    /// <returns>null when the files are not there or not readable.</returns>
    public static RenderedSprites? TryLoad(string dir)
    {
        try
        {
            return new RenderedSprites(dir);
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException)
        {
            GD.PrintErr($"No settler art in {dir}: {e.Message}");
            return null;
        }
    }

    private static ImageTexture Load(string path)
    {
        var image = Image.LoadFromFile(path) ?? throw new IOException($"Can't read {path}");

        // The camera only ever sees the carrier a few pixels high, so the mipmaps matter as much here as on the terrain.
        image.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>A quad as tall as the character will be drawn, cut to one of its cells.</summary>
    public Mesh Quad(float height)
    {
        return Instances.Quad
        (
            // The quad keeps the cell's proportions, not stretched to match whatever square a draw happens to ask for.
            new Vector2(height * Cell.X / Cell.Y, height),
            new Vector2(Origin.X / Cell.X, Origin.Y / Cell.Y)
        );
    }

    /// <summary>Which of the six direction rows faces along this step; any other step gets row 1.</summary>
    public static int Row(HexCoord from, HexCoord to) => (to.X - from.X, to.Y - from.Y) switch
    {
        (1, 0)   => 0,
        (1, 1)   => 1,
        (0, 1)   => 2,
        (-1, 0)  => 3,
        (-1, -1) => 4,
        (0, -1)  => 5,
        _        => 1,
    };

    /// <summary>
    /// Where to draw a carried resource, in the quad's local space, and whether it is drawn backwards.
    /// </summary>
    /// <remarks>
    /// The manifest stores pixels at the cell's own size; this scales them to the quad's height. A cell without an anchor holds its load just above
    /// the draw point.
    /// </remarks>
    public (Vector2 Point, bool Backwards) Load(int row, int column, float height)
    {
        if (!_loads.TryGetValue((row, column), out var cell))
            return (new Vector2(0, -0.8f * height), false);

        // Measured from the draw point and scaled by height over cell height; with a cell 64 high
        // and a quad 1 high, a point 32 px above the origin becomes -0.5.
        return ((cell.Point - Origin) * (height / Cell.Y), cell.Backwards);
    }
}
