using System;

namespace Settlings.Client.Core;

/// <summary>The camera's zoom arithmetic, once for both clients. One wheel notch
/// is one factor; <see cref="About"/> zooms about a point on the screen, so the
/// spot under the cursor stays under it — zooming is looking closer, not moving.</summary>
public static class CameraZoom
{
    /// <summary>One wheel notch's factor.</summary>
    public const float Step = 1.15f;

    /// <summary>The farthest out, and the nearest in.</summary>
    public const float Min = 0.15f, Max = 8f;

    /// <summary>The zoom and the camera position after multiplying the zoom by
    /// <paramref name="factor"/>, holding the screen point the offsets
    /// (from the screen's centre) name over the same spot of the land.
    /// The result is clamped to the range limits.</summary>
    public static (float Zoom, float X, float Y) About(
        float zoom, float centreX, float centreY,
        float fromCentreX, float fromCentreY, float factor)
    {
        // The world point under the cursor is worked out with the old zoom, then the camera is
        // moved so the clamped new zoom maps it to the same offset. Example: zoom 1, offset 100,
        // factor 2 moves the centre 50 towards the cursor.
        var next = Math.Clamp(zoom * factor, Min, Max);
        var worldX = centreX + fromCentreX / zoom;
        var worldY = centreY + fromCentreY / zoom;
        // The clamped zoom is used here, so at a limit the view does not drift even though the
        // wheel asked for more.
        return (next, worldX - fromCentreX / next, worldY - fromCentreY / next);
    }
}
