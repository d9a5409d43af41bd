namespace Settlings.Shared.Game;

public enum Beast : byte { Cattle, Horse, Deer, Goat }

public static class Wildlife
{
    /// <summary>
    /// Owner 255 is the highest byte value, set apart for wildlife rather than for a player.
    /// </summary>
    public const int Owner = 255;
    public const int HuntReach = 4;
    public const int AimSeconds = 3;
    public const int ShotSlack = 1;
    public const int HuntTries = 3;

    /// <summary>Whether a kind is the wild form of a beast, as the beast data says.</summary>
    public static bool IsWild(SettlerKind kind) => BeastRules.BeastOf(kind) is not null;
}
