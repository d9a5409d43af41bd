using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

/// <summary>
/// The facts about boats the simulation and everything around it hang on. A boat is a <see cref="SettlerKind"/>; the <b>kind</b> decides the grid's movement
/// class (a boat moves on the water layer).
/// </summary>
public static class Boats
{
    /// <summary>Whether a kind is a boat.</summary>
    public static bool IsBoat(SettlerKind kind) => kind is SettlerKind.Ferry or SettlerKind.CargoBoat or SettlerKind.Warship;

    /// <summary>
    /// Whether a kind crosses: the carrier, the builder and the digger.
    /// </summary>
    public static bool Crosses(SettlerKind kind) =>
        kind == SettlerKind.Carrier ||
        kind == SettlerKind.Builder ||
        kind == SettlerKind.Digger;

    /// <summary>
    /// Whether a kind looks out over the land: a scout, a boat or a soldier.
    /// </summary>
    public static bool LooksOut(SettlerKind kind) =>
        kind == SettlerKind.Scout || IsBoat(kind) || MilitaryRules.IsSoldier(kind);

    /// <summary>
    /// How a kind moves — boats the water layer, wild stock the beast layer,
    /// everyone else the walker layer.
    /// </summary>
    public static Mover MoverOf(SettlerKind kind) =>
        IsBoat(kind) ? Mover.Boat :
        Wildlife.IsWild(kind) ? Mover.Beast : Mover.Walker;
}
