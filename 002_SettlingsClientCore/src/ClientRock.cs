using Settlings.Shared.Game;

namespace Settlings.Client.Core;

/// <summary>Summarized rock as sent over the wire.</summary>
public readonly record struct ClientRock(int Stone, RockSize Size, int Initial)
{
    /// <summary>
    /// Computed from the remaining stone against the initial amount on each access.
    /// </summary>
    public int Stage => RockRules.Stage(Stone, Initial);
}
