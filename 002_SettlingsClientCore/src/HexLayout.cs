namespace Settlings.Client.Core;

using Settlings.Shared.Grid;

/// <summary>
/// Where the hex tiles sit in the world, on the flat drawing or lifted by
/// their altitude.
/// </summary>
public static class HexLayout
{
    /// <summary>World width of one hex.</summary>
    public const float TileWidth = 20f;

    /// <summary>Vertical distance between two rows of tiles.</summary>
    public const float RowHeight = 16f;

    /// <summary>World height gained per altitude step.</summary>
    public const float AltitudeStep = 2.5f;

    /// <summary>
    /// The world position of a tile's centre, at sea level. The world flat on
    /// the map is a rhombus, not a rectangle.
    /// </summary>
    public static (float X, float Y) Center(HexCoord tile) =>
        (tile.X * TileWidth - tile.Y * TileWidth / 2, tile.Y * RowHeight);

    /// <summary>
    /// The world position of a tile's centre, drawn at its own altitude.
    /// A tile off the map stays at sea level.
    /// </summary>
    public static (float X, float Y) Lifted(HexCoord tile, HexMap map)
    {
        var (x, y) = Center(tile);
        return map.Contains(tile) ? (x, y - map.AltitudeAt(map.IndexOf(tile)) * AltitudeStep) : (x, y);
    }

    /// <summary>A point along the straight line between two tiles, at their altitudes.</summary>
    public static (float X, float Y) LiftedLerp(HexCoord from, HexCoord to, float t, HexMap map)
    {
        var (ax, ay) = Lifted(from, map);
        var (bx, by) = Lifted(to, map);
        return (ax + (bx - ax) * t, ay + (by - ay) * t);
    }

    /// <summary>
    /// Where a world point is, counting altitudes: the point is looked for in
    /// the two triangles each tile forms with its neighbours to the right and
    /// below, drawn at their altitudes, and taken back to the flat drawing.
    /// Where no triangle holds it, the flat answer.
    /// </summary>
    public static HexCoord TileAt(float x, float y, HexMap map)
    {
        var row = Math.Max(0, (int)MathF.Floor(y / RowHeight) - 1);
        // 157.5 is taken as the furthest a lifted tile can rise; rows up to that far below the
        // point are searched, and the last row is dropped since each triangle needs the row under
        // it.
        var maxRow = Math.Min(map.Height - 2, (int)MathF.Floor((y + 157.5f) / RowHeight) + 1);
        // Rows are tried from the bottom up, so where lifted tiles overlap, the one drawn nearer
        // the viewer wins.
        for (var ty = maxRow; ty >= row; ty--)
        {
            // Row ty is shifted left by half a tile per row, so the column is found after undoing
            // that slant; one column either side is also tried.
            var column = (int)MathF.Floor((x + ty * TileWidth / 2) / TileWidth);
            for (var tx = Math.Min(map.Columns - 2, column + 1); tx >= Math.Max(0, column - 1); tx--)
            {
                var tile = new HexCoord(tx, ty);
                var right = new HexCoord(tx + 1, ty + 1);
                // Both triangles share the tile and its neighbour at (x+1, y+1); without both,
                // neither triangle can be formed.
                if (!map.Contains(tile) || !map.Contains(right))
                {
                    continue;
                }

                if (map.Contains(new HexCoord(tx, ty + 1)) &&
                    OnGround(x, y, map, tile, right, new HexCoord(tx, ty + 1)) is { } self)
                {
                    // The point's weights are carried over to the flat centres, and the flat
                    // lookup then picks the nearest tile there.
                    return TileAt(self.X, self.Y);
                }

                if (map.Contains(new HexCoord(tx + 1, ty)) &&
                    OnGround(x, y, map, tile, new HexCoord(tx + 1, ty), right) is { } across)
                {
                    return TileAt(across.X, across.Y);
                }
            }
        }

        // Off every lifted triangle, for instance over the map's last row or column, the point is
        // read as if the ground were flat.
        return TileAt(x, y);
    }

    /// <summary>
    /// The flat position of a point inside a triangle of three tiles drawn at
    /// their altitudes, or null when the point is outside it.
    /// </summary>
    private static (float X, float Y)? OnGround(float x, float y, HexMap map, HexCoord a, HexCoord b, HexCoord c)
    {
        var (ax, ay) = Lifted(a, map);
        var (bx, by) = Lifted(b, map);
        var (cx, cy) = Lifted(c, map);
        // Twice the signed area of the lifted triangle; near zero it has collapsed to a line and
        // the weights can't be solved.
        var det = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
        if (MathF.Abs(det) < 0.000001f)
        {
            return null;
        }

        var weightA = ((by - cy) * (x - cx) + (cx - bx) * (y - cy)) / det;
        var weightB = ((cy - ay) * (x - cx) + (ax - cx) * (y - cy)) / det;
        var weightC = 1 - weightA - weightB;
        // The small tolerance lets a point on a shared edge count as inside instead of falling
        // between two triangles.
        if (weightA < -0.0001f || weightB < -0.0001f || weightC < -0.0001f)
        {
            return null;
        }

        var (pax, pay) = Center(a);
        var (pbx, pby) = Center(b);
        var (pcx, pcy) = Center(c);
        return (
            weightA * pax + weightB * pbx + weightC * pcx,
            weightA * pay + weightB * pby + weightC * pcy);
    }

    /// <summary>A point along the straight line between two tiles.</summary>
    public static (float X, float Y) Lerp(HexCoord from, HexCoord to, float t)
    {
        var (ax, ay) = Center(from);
        var (bx, by) = Center(to);
        return (ax + (bx - ax) * t, ay + (by - ay) * t);
    }

    /// <summary>The tile a world point is on. Ties go to the tile further north.</summary>
    public static HexCoord TileAt(float x, float y)
    {
        // The nearest tile centre is always within one row and one column of the rounded guess, so
        // nine candidates are enough.
        var row = (int)MathF.Round(y / RowHeight);
        var best = new HexCoord(0, 0);
        var bestDistance = float.MaxValue;
        for (var ty = row - 1; ty <= row + 1; ty++)
        {
            var column = (int)MathF.Round((x + ty * TileWidth / 2) / TileWidth);
            for (var tx = column - 1; tx <= column + 1; tx++)
            {
                var (cx, cy) = Center(new HexCoord(tx, ty));
                var distance = (cx - x) * (cx - x) + (cy - y) * (cy - y);
                // Strict less-than keeps the first tile found at equal distance, and rows are
                // scanned from north to south.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = new HexCoord(tx, ty);
                }
            }
        }

        return best;
    }
}
