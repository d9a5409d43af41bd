
namespace Settlings.Shared.Game;

/// <summary>
/// Lookups over every Beast's properties: by Beast, by the Settler kind it is the wild form
/// of, and by the Good it yields.
/// </summary>
public static class BeastRules
{
    /// <summary>Every Beast, in the order of its byte value.</summary>
    public static IReadOnlyList<Beast> All { get; } = Enum.GetValues<Beast>();

    /// <summary>
    /// Indexed by a Beast's byte value, so this relies on the enum's values running from zero
    /// without gaps in the order Enum.GetValues returns them.
    /// </summary>
    private static readonly BeastInfo[] Table = All.Select(GameData.Base.Beast).ToArray();

    private static readonly Beast?[] WildKinds = BuildWildKinds();

    private static Beast?[] BuildWildKinds()
    {
        // One slot per SettlerKind, indexed by byte value; kinds that no Beast is the wild form of
        // stay null.
        var kinds = new Beast?[Enum.GetValues<SettlerKind>().Length];
        foreach (var beast in All)
        {
            var wild = Table[(byte)beast].Wild;
            // If two Beasts share a wild kind, the later one in byte order wins.
            if (wild is not null) kinds[(byte)wild.Kind] = beast;
        }

        return kinds;
    }

    /// <summary>A Beast's properties as the game computes them.</summary>
    public static BeastInfo Of(Beast beast) => Table[(byte)beast];

    /// <summary>The Beast whose wild form is this kind of Settler, or null if there is none.</summary>
    public static Beast? BeastOf(SettlerKind kind) => WildKinds[(byte)kind];

    /// <summary>
    /// The wild form of the Beast this kind of Settler belongs to, or null if no Beast has it
    /// as its wild form.
    /// </summary>
    public static BeastWild WildOf(SettlerKind kind) => WildKinds[(byte)kind] is { } beast ? Table[(byte)beast].Wild : null;

    /// <summary>Which Beast a Good is the produce of, or null if it is none's.</summary>
    public static Beast? BeastOf(Good good)
    {
        // A linear scan, so the lowest Beast yielding this Good is returned when several do.
        foreach (var beast in All)
            if (Table[(byte)beast].Good == good) return beast;

        return null;
    }
}
