namespace Settlings.Shared.Game;

/// <summary>
/// Goods and the rules about them each — the knowledge first, the answers built
/// over it.
/// </summary>
public static class Goods
{
    /// <summary>
    /// Kept by hand beside the Good enum; nothing shown here checks the two agree.
    /// </summary>
    public const int Count = 36;

    /// <summary>Whether a good is a tool.</summary>
    public static bool IsTool(Good good) => GameData.Base.Good(good).Tool;

    /// <summary>
    /// Built once at type load from the enum's declared values, in declaration order.
    /// </summary>
    public static IReadOnlyList<Good> All { get; } = Enum.GetValues<Good>();
}
