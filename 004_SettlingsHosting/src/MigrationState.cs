namespace Settlings.Hosting;

/// <summary>
/// Electing leads either to Hosting when elected or to Stranded otherwise; Isolated means no server
/// is stood up.
/// </summary>
public enum MigrationState
{
    /// <summary>All is as it was: the host is there and talking.</summary>
    Following,
    /// <summary>The host has gone; waiting to see who takes over.</summary>
    Electing,
    /// <summary>Not elected, and waiting until somebody is hosting.</summary>
    Stranded,
    /// <summary>Elected: the shadow is being moved into a world the game owns, and a server stands up around it.</summary>
    Hosting,
    /// <summary>The game plays on alone.</summary>
    Isolated,
}
