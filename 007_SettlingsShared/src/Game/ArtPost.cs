namespace Settlings.Shared.Game;

/// <summary>
/// A point in a Building's art a Settler is drawn at, optionally only for one kind of
/// Settler, and whether the Settler there faces left.
/// </summary>
public sealed record ArtPost(
    (float X, float Y) At,
    SettlerKind? Kind,
    bool FacesLeft) : IPost;
