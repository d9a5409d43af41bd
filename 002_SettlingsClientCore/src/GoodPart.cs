using System.Numerics;
using Settlings.Shared.Game;

namespace Settlings.Client.Core;

// One block of a stand-in good: one of the handful of block shapes, where it sits, how large it is,
// its color, and how it is turned. Colors in the game's own terms, not any one client's.
public readonly record struct GoodPart(BlockShape Shape, Vector3 Middle, Vector3 Size, (float R, float G, float B) Color,
    Quaternion Turn = default)
{
    /// <summary>
    /// A default quaternion is all zeros, not a rotation, so an unset Turn is read as no turn.
    /// </summary>
    public Quaternion Turned => Turn == default ? Quaternion.Identity : Turn;
    // How far the turned block reaches from its middle along each axis.
    public Vector3 Reach => (Vector3.Abs(Vector3.Transform(Vector3.UnitX * Size.X, Turned)) +
        Vector3.Abs(Vector3.Transform(Vector3.UnitY * Size.Y, Turned)) +
        Vector3.Abs(Vector3.Transform(Vector3.UnitZ * Size.Z, Turned))) / 2;
}
