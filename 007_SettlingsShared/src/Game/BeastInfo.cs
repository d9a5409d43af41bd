
namespace Settlings.Shared.Game;

/// <summary>
/// A Beast's properties as the game computes them, so that a mod plans against the game's
/// ruling rather than against its own reading of the fields.
/// </summary>
public sealed record BeastInfo(
    string Name,
    Good? Good,
    BeastRearing Rearing,
    BeastCarcass Carcass,
    BeastMilk Milk,
    BeastWild Wild,
    BeastModel Model);
