using System.Numerics;
using Settlings.Shared.Game;

namespace Settlings.Client;

/// <summary>
/// How loose goods lie in a pile: a row of a few, the next row behind it. Places are in units of
/// the good's box (<see cref="Shapes3D.BoxOf"/>), so the same layout serves every size.
/// </summary>
public static class GoodStacks
{
    /// <summary>One good's place in its row, its turn about the upright and its tilt.</summary>
    public readonly record struct Spot(Vector3 Place, float Yaw, float Tilt);

    /// <summary>Logs and planks: goods drawn as a bar along X.</summary>
    public static bool IsLong(Good good) => good is Good.Log or Good.Plank;

    /// <summary>How many goods one row holds: logs two with one on top, planks four flat on one
    /// another, anything else two wide and two high.</summary>
    public static int Holds(Good good) => good == Good.Log ? 3 : 4;

    /// <summary>The ground one row covers, across (X) and deep (Z), in box units; the next row
    /// lies that deep behind.</summary>
    public static (float Across, float Deep) Footprint(Good good) => good switch
    {
        Good.Log => (1f, 0.8f),
        Good.Plank => (1f, 0.4f),
        _ => (2.1f, 1.05f),
    };

    /// <summary>Where the good number <paramref name="index"/> of a pile lies in its row, with a
    /// small turn of its own so a pile does not look stamped.</summary>
    public static Spot Of(Good good, int index)
    {
        int at = index % Holds(good);
        float yaw = (index * 7 % 9 - 4) * 0.02f;
        return good switch
        {
            // Two logs side by side, the third in the groove between them.
            Good.Log => new Spot(at == 2 ? new Vector3(0, 0.34f, 0) : new Vector3(0, 0, at == 0 ? -0.2f : 0.2f), yaw, 0),
            Good.Plank => new Spot(new Vector3(0, at * 0.09f, 0), yaw, 0),
            _ => new Spot(new Vector3((at % 2 - 0.5f) * 1.05f, at / 2, 0), yaw, 0),
        };
    }
}
