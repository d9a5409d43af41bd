using Settlings.Shared.Game;

namespace Settlings.Client.Core.Bots;

/// <summary>
/// Makes the computer players that AI seats run.
/// </summary>
public static class Bots
{
    /// <summary>An AI player at <paramref name="level"/>, playing through <paramref name="client"/>.</summary>
    public static IBot Create(GameClient client, AiLevel level) => new AiPlayer(client, level);
}
