using Godot;
using Settlings.Client.Core;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Resource = Settlings.Shared.Game.Resource;

namespace Settlings.Client;

/// <summary>The colours and conversions both views draw with.</summary>
public partial class WorldView
{
    public static Vector2 ToVector((float X, float Y) point) => new(point.X, point.Y);

    public static Color PlayerColor(int player)
    {
        var (r, g, b) = Palette.Player(player);
        return new Color(r, g, b);
    }

    /// <summary>A colour of its own for each kind of building, spread round the colour wheel.</summary>
    public static Color BuildingColor(BuildingType type) => Color.FromHsv((int)type * 0.618034f % 1f, 0.45f, 0.8f);

    /// <summary>What a deposit marker shows of the deposit found.</summary>
    public static Color DepositColor(Resource deposit) => deposit switch
    {
        Resource.Coal => new Color(0.12f, 0.12f, 0.12f),
        Resource.Iron => new Color(0.7f, 0.38f, 0.25f),
        Resource.Gold => new Color(1f, 0.85f, 0.2f),
        Resource.Stone or Resource.Rock => new Color(0.75f, 0.75f, 0.78f),
        Resource.Water or Resource.Fish => new Color(0.3f, 0.55f, 0.95f),
        _ => new Color(0.6f, 0.5f, 0.4f),
    };

    /// <summary>Whether a tile on a map in rows lies on its straight side, where only half of it is drawn.</summary>
    public static bool CutInHalf(HexMap map, HexCoord tile)
    {
        if (map.Shape != MapShape.Rows) return false;
        float x = HexLayout.Center(tile).X;
        return x <= 0f || x >= (map.Width - 0.5f) * HexLayout.TileWidth;
    }
}
