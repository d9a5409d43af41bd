/*
 * Builds the match header's text from a ClientWorld: a running standings line and, once the match
 * is decided, an outcome line. Free mode gets empty text or null. Describe counts players still
 * Playing in conquest, or lists each undefeated player's progress in economy mode, then adds the
 * viewer's allies. Outcome looks for a winner or an all-defeated field. Spectators get neutral
 * wording and no ally list.
 */
using Settlings.Shared.Game;

namespace Settlings.Client.Core;

// The standings line: how a match stands, for the match header and the spectating view.
public static class Standings
{
    public static string Describe(ClientWorld world)
    {
        MatchRules m = world.Match;
        if (m.Mode == GameMode.Free)
            return "";

        // Won and Defeated players both drop out; with four players and one defeated, this gives
        // "3 of 4".
        int standing = Enumerable.Range(0, world.PlayerCount)
            .Count(p => world.StatusOf(p) == PlayerStatus.Playing);

        if (m.Mode == GameMode.Conquest)
            return $"Conquest: {standing} of {world.PlayerCount} players still standing" + Allies(world);

        // Winners stay listed here, since only Defeated is filtered out.
        var leaders = Enumerable.Range(0, world.PlayerCount)
            .Where(p => world.StatusOf(p) != PlayerStatus.Defeated)
            .Select(p => $"{Name(world, p)} {world.ProgressOf(p)}");
        return $"Economy: first to {m.TargetCount} {m.TargetGood}   " + string.Join(", ", leaders) + Allies(world);
    }

    private static string Allies(ClientWorld world)
    {
        // A spectator has no side of its own, so there are no allies to show.
        if (world.IsSpectator)
            return "";
        var allies = Enumerable.Range(0, world.PlayerCount)
            .Where(p => p != world.PlayerId && world.Allied(world.PlayerId, p))
            .ToList();
        return allies.Count == 0 ? "" : "   Allied with " + string.Join(", ", allies.Select(p => $"player {p}"));
    }

    // The match title's second line once a match ends: the spectator's winner, the player's own
    // result. Null while the match is fought out or when no match is decided.
    public static string? Outcome(ClientWorld world)
    {
        MatchRules m = world.Match;
        if (m.Mode == GameMode.Free)
            return null;

        // The -1 default keeps a win by player 0 distinct from no winner at all.
        int winner = Enumerable.Range(0, world.PlayerCount).FirstOrDefault(p => world.StatusOf(p) == PlayerStatus.Won, -1);
        bool over = winner >= 0 || Enumerable.Range(0, world.PlayerCount).All(p => world.StatusOf(p) == PlayerStatus.Defeated);

        if (world.IsSpectator)
            return over ? (winner < 0 ? "Everyone was defeated." : $"Player {winner} has won.") : null;

        return world.StatusOf(world.PlayerId) switch
        {
            PlayerStatus.Defeated => winner >= 0 ? $"Defeated. Player {winner} has won." : "Defeated.",
            PlayerStatus.Won => "Victory!",
            _ => null,
        };
    }

    /// <summary>
    /// "you" appears only for a playing viewer's own id.
    /// </summary>
    private static string Name(ClientWorld world, int player)
        => world.IsSpectator || player != world.PlayerId ? $"player {player}" : "you";
}
