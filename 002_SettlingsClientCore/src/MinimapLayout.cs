namespace Settlings.Client.Core;

using Settlings.Shared.Grid;

/// <summary>
/// Where the minimap's tiles go: the map's drawing fitted into the map slot
/// and centred there, one rectangle of pixels per tile. Coordinates are
/// relative to the map slot's corner, with y down.
/// </summary>
public readonly record struct MinimapLayout(
    int MapWidth,
    int MapHeight,
    float SlotWidth,
    float SlotHeight,
    MapShape Shape = MapShape.Slanted)
{
    /// <summary>The height of a row of tiles over the width of a tile.</summary>
    private const float Rise = 0.8f;

    /// <summary>Whether the tiles go down rather than across.</summary>
    private bool Rows => Shape == MapShape.Rows;

    /// <summary>
    /// How far the drawing is pushed right, in tiles, so the rows' slant
    /// stays inside it: half the map's height, none when the tiles go down.
    /// </summary>
    private float Shift => Rows ? 0 : MapHeight / 2f;

    /// <summary>The drawing's width, in tiles.</summary>
    private float Width => Rows ? MapWidth + 0.5f : MapWidth + MapHeight / 2f;

    /// <summary>The drawing's height, in tile widths.</summary>
    private float Height => MapHeight * Rise;

    /// <summary>How many preview pixels make one world tile across.</summary>
    public float Scale => MathF.Min(SlotWidth / Width, SlotHeight / Height);

    /// <summary>The drawing's corner in the slot, centring it there.</summary>
    public (float X, float Y) Origin => ((SlotWidth - Width * Scale) / 2, (SlotHeight - Height * Scale) / 2);

    /// <summary>A world point, where the world flat would be <c>(worldX, worldY)</c>, as a minimap space point.</summary>
    public (float X, float Y) ToMinimap(float worldX, float worldY) =>
        (Origin.X + (worldX / HexLayout.TileWidth + Shift) * Scale, Origin.Y + worldY / HexLayout.TileWidth * Scale);

    /// <summary>The inverse of <see cref="ToMinimap"/>.</summary>
    public (float X, float Y) ToWorld(float x, float y) =>
        (((x - Origin.X) / Scale - Shift) * HexLayout.TileWidth, (y - Origin.Y) / Scale * HexLayout.TileWidth);

    /// <summary>
    /// The minimap step for one tile along a row (<c>Right</c>), for one row
    /// down (<c>Rise</c>), and where tile (0, 0) lands (<c>Offset</c>).
    /// </summary>
    public ((float X, float Y) Right, (float X, float Y) Rise, (float X, float Y) Offset) Transform =>
        ((Scale, 0), Rows
            ? (0, Rise * Scale)
            : (-Scale / 2, Rise * Scale), (Origin.X + Shift * Scale, Origin.Y));
}
