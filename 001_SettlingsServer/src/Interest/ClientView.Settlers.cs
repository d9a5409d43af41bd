using Settlings.Sim;

namespace Settlings.Server.Interest;

public sealed partial class ClientView
{
    /// <summary>Whether the active vision state currently reveals this settler: a spectator sees
    /// every living settler, a player its own and those standing where its vision reaches.</summary>
    public bool CanSeeSettler(int id)
    {
        Settler settler = _world.GetSettler(id);
        return !settler.Dead && (IsSpectator || settler.Player == Player || _vision.IsVisible(Player, settler.Tile));
    }
}
