namespace Settlings.Client.Core.Bots;

/// <summary>
/// One controlled polity's intelligence over the client's public view.
/// </summary>
public interface IBot
{
    /// <summary>
    /// Each call works from the current public view; LandMap holds no live state, so it must be
    /// rebuilt once its Version falls behind the map's.
    /// </summary>
    void Update();
}

/// <summary>Which way an AI leans between expanding and holding.</summary>
public enum AiPosture
{
    Offensive,
    Defensive,
}
