namespace Settlings.Shared.Grid;

/// <summary>
/// How the map is split into square sectors.
/// </summary>
public static class Sectors {
	/// <summary>How many tiles across and down a sector is.</summary>
	public const int Size = 16;

	/// <summary>The sector of the map a tile is in, by its coordinates divided by the sector size.</summary>
	public static (int X, int Y) Of(HexCoord tile) => (tile.X / Size, tile.Y / Size);

	/// <summary>Whether a tile lies in a given sector.</summary>
	public static bool Contains((int X, int Y) sector, HexCoord tile) {
		// Goes by X, which on a map of rows includes the row's shift: (17, 40) is in sector (1,
		// 2).
		var (x, y) = Of(tile);
		return x == sector.X && y == sector.Y;
	}
}
