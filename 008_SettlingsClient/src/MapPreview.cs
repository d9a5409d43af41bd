using System;
using System.Threading.Tasks;
using Godot;
using Settlings.Client.Core;
using Settlings.Sim;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// <summary>
/// The map you are choosing: drawn on a worker thread as you move the sliders, shown once the picture is ready. Drawing runs the same generator the
/// game uses, so the seed you see is the world you get.
/// </summary>
/// <remarks>
/// Generation takes a fraction of a second, so it never runs under a slider: while one map is being drawn the last finished one stays up, and the
/// newest settings are drawn once it is done.
/// </remarks>
public partial class MapPreview : VBoxContainer
{
    private readonly TextureRect _picture;
    private readonly Label       _caption;

    /// <summary>
    /// The settings last handed to a draw, compared with the wanted ones so a new draw starts only
    /// when something changed; both start all zero, and the zero width keeps the first draw from
    /// starting before Show is called.
    /// </summary>
    private (int Width, int Height, int Players, ulong Seed, MapKind Map) _shown;
    private (int Width, int Height, int Players, ulong Seed, MapKind Map) _wanted;
    /// <summary>
    /// Counts every draw started, so a finished draw whose number is no longer the latest is
    /// dropped rather than shown.
    /// </summary>
    private int _request;
    private Task<(int Request, Image Image, string Caption)>? _making;

    public MapPreview()
    {
        _picture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(260, 190),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };

        _caption = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _caption.Modulate = new Color(1, 1, 1, 0.7f);

        AddChild(_picture);
        AddChild(_caption);
        _caption.AddThemeFontSizeOverride("font_size", 13);
    }

    /// <summary>What the panel is asking for. Cheap: the drawing happens on a later frame, off the main thread.</summary>
    public void Show(int width, int height, int players, ulong seed, MapKind map) => _wanted = (width, height, Math.Max(1, players), seed, map);

    public override void _Process(double delta)
    {
        // Picked up on the main thread because textures and labels belong to it; the worker only
        // builds the Image.
        if (_making is { IsCompleted: true } made)
        {
            _making = null;

            // A draw that was cancelled, or whose number is stale, leaves the old picture and
            // caption up.
            if (made.IsCompletedSuccessfully && made.Result.Request == _request)
            {
                _picture.Texture = ImageTexture.CreateFromImage(made.Result.Image);
                _caption.Text    = made.Result.Caption;
            }
            else if (made.IsFaulted)
                _caption.Text = "No preview for these settings";
        }

        // Only one draw runs at a time; changes made meanwhile are caught on the first frame after
        // it finishes, so settings moved during a draw still get drawn.
        if (_making is null && _wanted != _shown && _wanted.Width > 0)
        {
            // Marked as shown before the draw finishes, so the next frame does not start the same
            // draw twice.
            _shown = _wanted;
            // Copied into locals so the worker captures fixed values, not fields the main thread
            // keeps writing.
            var (width, height, players, seed, map) = _shown;
            var request               = ++_request;
            _caption.Text = "Drawing the map…";

            _making = Task.Run(() =>
                      {
                          var (image, caption) = Draw(width, height, players, seed, map);
                          return (request, image, caption);
                      });
        }
    }

    private static (Image Image, string Caption) Draw(int width, int height, int players, ulong seed, MapKind kind)
    {
        // The generator the game runs for this seed and this map kind, start spacing included, which is why the start dots below land where the game
        // puts its settlers.
        var scenario = Scenarios.Generate(new ScenarioSpec(width, height, players, seed, Map: kind));
        var world    = scenario.World;
        var map      = world.Map;

        // Pointy-top tiles are wider than they are tall; doubling the columns and shifting alternate rows by one keeps the rows offset as they are
        // in the world.
        var cellW = width * 2 + 1;
        // Three bytes per cell in Rgb8; a width of 100 gives 201 columns, so 201 × height × 3
        // bytes.
        var rgb = new byte[cellW * height * 3];

        for (var y = 0; y < height; ++y)
            for (var x = 0; x < width; ++x)
            {
                var hex               = map.At(x, y);
                var i                 = map.IndexOf(hex);
                var (r, g, b)         = Palette.Terrain(map.TerrainAt(i));
                var fold              = 1f;
                // Clamped to row and column 0, so tiles on the top or left edge take a neighbour
                // in their own row or column, or themselves at the corner.
                var neighbour         = map.At(Math.Max(0, x - 1), Math.Max(0, y - 1));
                fold += Math.Clamp((map.AltitudeAt(i) - map.Altitude(neighbour)) * 0.06f, -0.25f, 0.25f); // hillshade against the neighbour up and left

                // A tile with trees on it reads as forest, which the flat terrain colour would lose.
                if (world.HasTree(hex))
                {
                    r *= 0.45f;
                    g *= 0.62f;
                    b *= 0.40f;
                }

                // Odd rows start one column later, so each tile fills two cells and rows sit half
                // a tile apart.
                var column = x * 2 + (y & 1);

                for (var dx = 0; dx < 2; ++dx)
                {
                    var o = (y * cellW + column + dx) * 3;
                    rgb[o]     = (byte)Math.Clamp(r * fold * 255, 0, 255);
                    rgb[o + 1] = (byte)Math.Clamp(g * fold * 255, 0, 255);
                    rgb[o + 2] = (byte)Math.Clamp(b * fold * 255, 0, 255);
                }
            }

        // Where the players start, each in its own colour: the one thing in the picture that changes when the player count does. A disc rather than a
        // point, at least three tiles in radius, because two pixels do not survive the downscale.
        var radius = Math.Max(3, width / 55);

        for (var p = 0; p < scenario.StartTiles.Count; ++p)
        {
            var hex = scenario.StartTiles[p];
            var (r, g, b) = Palette.Player(p);
            var cx = map.ColumnOf(hex) * 2 + (hex.Y & 1);
            var cy = hex.Y;

            // The loop covers one ring past the radius; that ring is drawn dark as an outline, so
            // the dot stands out on any terrain.
            for (var dy = -radius - 1; dy <= radius + 1; ++dy)
                for (var dx2 = -(radius + 1) * 2; dx2 <= (radius + 1) * 2; ++dx2)
                {
                    var px = cx + dx2;
                    var py = cy + dy;
                    // Columns are doubled, so dx is halved here to keep the dot round, not twice
                    // as wide as it is tall.
                    var d = MathF.Sqrt(dx2 * dx2 / 4f + dy * dy);

                    // Dots near the edge are cut off, not moved, so no write lands outside the
                    // buffer.
                    if (px < 0 || py < 0 || px >= cellW || py >= height || d > radius + 1)
                        continue;

                    var o = (py * cellW + px) * 3;
                    var inner = d <= radius;
                    rgb[o]     = inner ? (byte)(r * 255) : (byte)20;
                    rgb[o + 1] = inner ? (byte)(g * 255) : (byte)20;
                    rgb[o + 2] = inner ? (byte)(b * 255) : (byte)20;
                }
        }

        var image = Image.CreateFromData(cellW, height, false, Image.Format.Rgb8, rgb);

        // The squashed axial picture is square; the world is not. Stretching the image to its 2:√3 true shape happens once, here, rather than on every
        // draw of it.
        var outHeight = Math.Max(1, (int)(height * 2 * 0.866f));
        image.Resize(cellW, outHeight, Image.Interpolation.Bilinear);

        var caption = $"{width} × {height}, seed {seed}, {players} {(players == 1 ? "start" : "starts")}";
        return (image, caption);
    }
}
