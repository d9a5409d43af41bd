using System.Numerics;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>
/// Where things stand on the 3D ground: a flat board coordinate gets its height from the corner
/// altitudes, and the camera's mouse becomes a ground point — or goes nowhere.
/// </summary>
/// <remarks>
/// The flat board's rows are 16 apart; in 3D they are stretched to <see cref="RowDepth"/>. Heights live on
/// a triangular lattice whose points sit over hex corners and are read back from the map.
///
/// Picking marches the ray over the surface and bisects once it has crossed it.
/// </remarks>
public static class Ground3D
{
    /// <summary>Board distance between rows on screen — what the visual model is sized for.</summary>
    public const float RowDepth = 17.320507f; // 10·√3
    /// <summary>Stretch from the flat row spacing to <see cref="RowDepth"/>.</summary>
    public const float DepthScale = RowDepth / HexLayout.RowHeight;
    /// <summary>Height per altitude step — the visuals keep the spans they're authored to.</summary>
    public const float AltitudeStep = 3.4f;
    /// <summary>The highest the ground can reach — the ceiling a picking ray is clipped to.</summary>
    public const float Top = 214.20001f;

    /// <summary>
    /// Longest ray length tried when the ray runs level and can't be clipped to the height slab.
    /// </summary>
    private const float MaxReach = 60000f;

    /// <summary>The flat board coordinate at an altitude. Z is in board depth, not row depth.</summary>
    public static Vector3 At(float flatX, float flatY, float altitude) =>
        new(flatX, altitude * AltitudeStep, flatY * DepthScale);

    /// <summary>Where a tile stands — its centre, at its own altitude.</summary>
    public static Vector3 At(HexCoord tile, HexMap map)
    {
        var (x, y) = HexLayout.Center(tile);
        // Tiles off the map stand at altitude 0 instead of throwing.
        return At(x, y, map.Contains(tile) ? map.AltitudeAt(map.IndexOf(tile)) : 0);
    }

    /// <summary>Back out of a board point to its flat coordinates — for drawing the game's 2D overlays.</summary>
    public static (float X, float Y) Flat(Vector3 point) => (point.X, point.Z / DepthScale);

    /// <summary>Between two tiles — for walking a path.</summary>
    public static Vector3 Between(HexCoord from, HexCoord to, float t, HexMap map) =>
        Vector3.Lerp(At(from, map), At(to, map), t);

    /// <summary>Where a settler is standing, wherever it is between hexes.</summary>
    public static Vector3 Of(ClientWorld world, ClientSettler settler, float renderTick)
    {
        // The tick is floored for the path lookup; the fractional part still drives progress
        // between tiles.
        var at = settler.PositionAt(world.Map, (int)MathF.Floor(renderTick));
        return Between(at.Tile, at.Next, at.Progress(renderTick), world.Map);
    }

    /// <summary>
    /// Height of the surface at a flat coordinate — corner altitudes interpolated across the two triangles
    /// the corners cut each diamond into, which is what makes the flats meet the uplands gap-free.
    /// </summary>
    public static float AltitudeAt(HexMap map, float flatX, float flatY)
    {
        // v counts rows (16 flat units apart), and u shears x by half a 20-unit column per row.
        // For example (30, 16) gives v = 1, u = 2.
        var v = flatY / HexLayout.RowHeight;
        var u = (flatX + v * HexLayout.TileWidth / 2f) / HexLayout.TileWidth;
        int i = (int)MathF.Floor(u), r = (int)MathF.Floor(v);
        float fu = u - i, fv = v - r;
        // The four lattice corners around the cell; indices past the map are clamped to the edge
        // in Corner.
        float top = Corner(map, i, r), topRight = Corner(map, i + 1, r + 1),
              bottomLeft = Corner(map, i, r + 1), bottomRight = Corner(map, i + 1, r);

        // Barycentric weights over the triangle the point falls in.
        return fu >= fv
            ? top * (1 - fu) + bottomRight * (fu - fv) + topRight * fv
            : top * (1 - fv) + topRight * fu + bottomLeft * (fv - fu);
    }

    private static int Corner(HexMap map, int x, int y)
    {
        // Clamping both axes extends edge altitudes outward, so points off the map still get a
        // height.
        y = Math.Clamp(y, 0, map.Height - 1);
        // Converts the sheared lattice x into a column in the row's storage.
        int c = Math.Clamp(x - map.RowStart(y), 0, map.Width - 1);
        return map.AltitudeAt(y * map.Width + c);
    }

    /// <summary>
    /// Height of the surface above a board point — for keeping camera and cursor a head clear of the
    /// ground rather than sitting at sea level while the mountains rise around them.
    /// </summary>
    public static float HeightAt(HexMap map, float x, float z) => AltitudeAt(map, x, z / DepthScale) * AltitudeStep;

    /// <summary>
    /// Where a ray meets the ground — the point under the mouse. Null when the ray clears the heightfield.
    /// </summary>
    /// <remarks>
    /// Marches the ray in fixed ground steps until it is below the terrain, then bisects between the last
    /// point above and the first below.
    /// </remarks>
    public static Vector3? Pick(HexMap map, Vector3 origin, Vector3 direction)
    {
        // A zero direction can't be normalized; it picks nothing.
        if (direction.LengthSquared() < 1e-12f)
        {
            return null;
        }

        direction = Vector3.Normalize(direction);
        float start = 0, end = MaxReach;
        if (MathF.Abs(direction.Y) > 1e-6f)
        {
            // Ray parameters where it crosses the ceiling (Top) and ground level 0; the part
            // between them is the only place it can hit.
            float near = (Top - origin.Y) / direction.Y, far = -origin.Y / direction.Y;
            // Negative t lies behind the origin, so start is clamped to 0.
            start = Math.Max(0, Math.Min(near, far));
            end = Math.Min(MaxReach, Math.Max(near, far));
        }
        else if (origin.Y < 0 || origin.Y > Top)
        {
            // A level ray outside the slab can't reach the ground; inside the slab it keeps the
            // full 0..MaxReach range.
            return null;
        }

        if (end < start)
        {
            return null;
        }

        // Step so the ground point moves a fixed distance each step.
        var planar = MathF.Sqrt(direction.X * direction.X + direction.Z * direction.Z);
        // Each step moves 5 units across the ground. A near-vertical ray jumps straight to the end
        // in a single step.
        float step = planar > 1e-4f ? 5f / planar : end - start + 1f;
        float lastAbove = start;

        // The ray may enter the height slab already under the ground.
        if (Below(map, origin + direction * start))
        {
            return Ground(map, origin + direction * start);
        }

        for (float t = start + step; ; t += step)
        {
            t = Math.Min(t, end); // never past the slab's far side
            if (Below(map, origin + direction * t))
            {
                // Narrow the crossing down between the last point above and this one.
                float above = lastAbove, below = t;
                // Twenty halvings shrink the bracket about a million times, well under a unit for
                // any step.
                for (int i = 0; i < 20; i++)
                {
                    float mid = (above + below) / 2;
                    if (Below(map, origin + direction * mid))
                    {
                        below = mid;
                    }
                    else
                    {
                        above = mid;
                    }
                }
                // The result is snapped onto the surface so it lies exactly on the ground rather
                // than slightly under it.
                return Ground(map, origin + direction * below);
            }

            // Checked after the test at end, so the far side of the slab is always sampled once.
            if (t >= end)
            {
                return null;
            }
            lastAbove = t;
        }
    }

    private static bool Below(HexMap map, Vector3 point) => point.Y <= HeightAt(map, point.X, point.Z);

    private static Vector3 Ground(HexMap map, Vector3 point)
    {
        var ground = point;
        ground.Y = HeightAt(map, point.X, point.Z);
        return ground;
    }

    /// <summary>The tile under a board point — the grid itself is flat along Y.</summary>
    public static HexCoord TileAt(Vector3 point) => HexLayout.TileAt(point.X, point.Z / DepthScale);
}
