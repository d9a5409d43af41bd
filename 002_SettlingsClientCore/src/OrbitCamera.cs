using System.Numerics;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

// A camera flying over the hex world: it looks at a point on the ground, rotated around the point
// and at a distance. Everything a UI needs to draw the world and to project a screen position back
// onto the ground lives here.
public struct OrbitCamera
{
    /// <summary>
    /// Pitch is the angle up from the ground plane: zero looks along the grass, a half pi looks
    /// straight down.
    /// </summary>
    public const float DefaultPitch = MathF.PI / 3.6f;          // 50 degrees from straight down
    public const float MinPitch = MathF.PI / 60f;               // 3 degrees off the grass
    /// <summary>
    /// Held short of straight down because Forward and Right are taken from yaw alone and would
    /// stop matching the view there.
    /// </summary>
    public const float MaxPitch = MathF.PI / 2f - MathF.PI / 45f; // 4 degrees short of straight down

    // In degrees. A fairly long lens, like a mostly top-down strategy camera (90 degrees would be a
    // fisheye that stretches the hexes at the edges of the screen).
    public const float FieldOfView = 30f;

    public Vector3 Target;
    public float Yaw;
    public float Pitch;
    public float Distance;

    public OrbitCamera(Vector3 target, float distance)
    {
        Yaw = 0;
        Target = target;
        Distance = distance;
        Pitch = DefaultPitch;
    }

    // Where the camera sits: on a sphere around the target.
    public readonly Vector3 Eye => Target + Distance * new Vector3(
        MathF.Sin(Yaw) * MathF.Cos(Pitch), MathF.Sin(Pitch), MathF.Cos(Yaw) * MathF.Cos(Pitch));

    // Straight across the screen, the direction "up" should go, and at right angles to it.
    public readonly Vector3 Forward => new(-MathF.Sin(Yaw), 0, -MathF.Cos(Yaw));
    public readonly Vector3 Right => new(MathF.Cos(Yaw), 0, -MathF.Sin(Yaw));

    // The distance that shows the world at a zoom (screen pixels per world unit) on a screen this
    // high. The same formula turns a distance back into its zoom.
    public static float DistanceFor(float zoom, float screenHeight)
        => screenHeight / 2 / MathF.Tan(FieldOfView * MathF.PI / 360) / zoom;
    /// <summary>
    /// DistanceFor is its own inverse: with k = screenHeight / 2 / tan(15 degrees), distance = k /
    /// zoom and zoom = k / distance.
    /// </summary>
    public readonly float Zoom(float screenHeight) => DistanceFor(Distance, screenHeight);

    public void Turn(float yaw, float pitch)
    {
        // Kept within minus pi to pi so that turning round and round never lets the angle grow and
        // lose float precision.
        Yaw = MathF.IEEERemainder(Yaw + yaw, 2 * MathF.PI);
        Pitch = Math.Clamp(Pitch + pitch, MinPitch, MaxPitch);
    }

    public void Move(float right, float away) => Target += Right * right + Forward * away;

    // Scroll wheel: dolly towards or away, but from the point under the cursor rather than from the
    // screen centre, so the thing you are looking at stays under it.
    public void ZoomAbout(Vector3 point, float factor, float screenHeight)
    {
        // Zoom runs from 8 pixels down to 0.15 pixels per world unit; a larger zoom means a
        // smaller distance, so DistanceFor(8) is the lower bound.
        var distance = Math.Clamp(Distance / factor, DistanceFor(CameraZoom.Max, screenHeight), DistanceFor(CameraZoom.Min, screenHeight));
        var scale = distance / Distance;
        // Scaling the target's offset from the point by the same ratio as the distance keeps the
        // point at the same spot on screen.
        Target = point + (Target - point) * scale;   // push the focus out along the same ray
        Distance = distance;
    }

    /// <summary>
    /// Target and distance stay where they are; only the view angle returns to its default.
    /// </summary>
    public void Reset() { Yaw = 0; Pitch = DefaultPitch; }
}
