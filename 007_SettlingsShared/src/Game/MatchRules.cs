namespace Settlings.Shared.Game;

/// <summary>
/// The match format on the setup screen: what one game is played to.
///
/// Free is today — an unbeatable sandbox game to the end.
/// Conquest is the combat form.
/// Economy ends the game when one player's town first holds the target
/// of a good.
///
/// This is the pure description shared by the setup screen and the game; the
/// <b>enforcement</b> is the match's.
/// </summary>
/// <param name="Mode">Free, economy or conquest.</param>
/// <param name="TargetGood">The economy goal.</param>
/// <param name="TargetCount">How many of it the town must hold.</param>
public readonly record struct MatchRules(
    GameMode Mode,
    Good TargetGood = Good.Gold,
    int TargetCount = 0)
{
    /// <summary>The largest target a player may set — a bound, so the parser has somewhere
    /// firm to say no.</summary>
    public const int MaxTarget = 100_000;

    /// <summary>Unlimited matches — play the sandbox to the end.</summary>
    public static MatchRules Free => default;

    /// <summary>The combat mode; see <see cref="MilitaryRules"/>.</summary>
    public static MatchRules Conquest => new(GameMode.Conquest);

    /// <summary>First to <paramref name="count"/> of <paramref name="good"/>.</summary>
    public static MatchRules Economy(Good good = Good.Gold, int count = 100) =>
        new(GameMode.Economy, good, count);

    /// <summary>Parses <c>free</c>, <c>conquest</c> or <c>economy[:good[:count]]</c>.</summary>
    public static bool TryParse(string text, out MatchRules match)
    {
        // Cleared first so every false return leaves the match at its default, the free format.
        match = default;
        // "economy:Wood:50" splits into three parts: mode, good, count.
        var parts = text.Split(':');
        // Enum.TryParse also accepts numeric text such as "7", so the IsDefined check rejects
        // numbers that name no mode.
        if (!Enum.TryParse(parts[0], ignoreCase: true, out GameMode mode) ||
            !Enum.IsDefined(mode))
            return false;
        // Free and conquest take no arguments, so any extra part after them fails the parse.
        if (mode != GameMode.Economy)
        {
            // Set even when the parse then fails on extra parts, so a caller must test the return
            // value, not the output.
            match = new MatchRules(mode);
            return parts.Length == 1;
        }
        // The defaults match Economy's, so "economy" alone means first to 100 gold.
        var good = Good.Gold;
        var count = 100;
        // More than three parts, an undefined good or a count that is not an integer all reject
        // the text; the count's range is checked below.
        if (parts.Length > 3 ||
            (parts.Length > 1 &&
             (!Enum.TryParse(parts[1], ignoreCase: true, out good) ||
              !Enum.IsDefined(good))) ||
            (parts.Length > 2 && !int.TryParse(parts[2], out count)))
            return false;
        // A parsed count such as 0 or 200000 still builds a match, but IsValid turns it down,
        // because only 1 to MaxTarget can be met.
        match = Economy(good, count);
        return match.IsValid;
    }

    /// <summary>
    /// The economy text is for display only and TryParse does not read it back; the other modes
    /// print in lower case, so they do parse again.
    /// </summary>
    public override string ToString() => Mode == GameMode.Economy
        ? $"economy: first to {TargetCount} {TargetGood}"
        : Mode.ToString().ToLowerInvariant();

    /// <summary>Whether the goal can be met at all — an unreachable one would look
    /// like a crash from the outside.</summary>
    public bool IsValid =>
        Enum.IsDefined(Mode) &&
        (Mode != GameMode.Economy ||
         (Enum.IsDefined(TargetGood) && TargetCount is >= 1 and <= MaxTarget));
}
