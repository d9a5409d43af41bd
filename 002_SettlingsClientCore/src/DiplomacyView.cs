/*
 * Builds the diplomacy panel: one row for each other player who is not defeated, with a status
 * text and the actions that currently make sense. Do then turns a chosen action into a client
 * call. Rows reads relations, pending notices and proposals from ClientWorld. Do sends
 * ProposeDiplomacy, AnswerDiplomacy or DeclareWar through GameClient.
 */
using Settlings.Protocol;
using Settlings.Shared.Game;

namespace Settlings.Client.Core;

/// <summary>
/// Each action is paired with the button label shown for it.
/// </summary>
public readonly record struct DiplomacyRow(int Player, string Text, IReadOnlyList<(string Label, DiplomacyAction Action)> Actions);

/// <summary>Derives the diplomacy panel's rows.</summary>
public static class DiplomacyView
{
    public static IReadOnlyList<DiplomacyRow> Rows(ClientWorld world)
    {
        List<DiplomacyRow> rows = new();
        // A spectator gets an empty list.
        if (world.IsSpectator)
            return rows;
        int me = world.PlayerId;
        for (int other = 0; other < world.PlayerCount; other++)
        {
            if (other == me || world.StatusOf(other) == PlayerStatus.Defeated)
                continue;
            Relation relation = world.RelationOf(me, other);
            // The lookup uses the pair ordered as (lower, higher) player, so one notice covers
            // both directions. A missing notice comes back as default, which the next line tests
            // for.
            DiplomacyNotice notice = world.Notices.FirstOrDefault(n => n.A == Math.Min(me, other) && n.B == Math.Max(me, other));
            bool moment = notice != default;            // somebody has said something
            DiplomacyProposal received = world.Proposals.FirstOrDefault(p => p.From == other && p.To == me);
            DiplomacyProposal given = world.Proposals.FirstOrDefault(p => p.From == me && p.To == other);
            string text = $"Player {other}: " + relation switch { Relation.War => "at war", Relation.Peace => "at peace", _ => "allied" };
            if (moment)
            {
                // Remaining time is the notice's tick minus the current tick. For example, a
                // notice at tick 540 when the world is at tick 500 leaves 40 ticks, which shows as
                // 3 s.
                text += $"; {(notice.To == Relation.War ? "war" : "peace")} in {Seconds(notice.Tick - world.Tick)} s";
            }
            if (received != default)
            {
                text += "; proposes " + Name(received.Relation);
            }
            if (given != default)
            {
                text += "; you proposed " + Name(given.Relation);
            }
            List<(string, DiplomacyAction)> actions = new();
            if (received != default)
            {
                actions.Add(("Accept " + Name(received.Relation), DiplomacyAction.Accept));
                actions.Add(("Turn down", DiplomacyAction.TurnDown));
            }
            // Offered only while at war, and not when either side's pending proposal already asks
            // for peace.
            if (relation == Relation.War && given.Relation != Relation.Peace && received.Relation != Relation.Peace)
            {
                actions.Add(("Propose peace", DiplomacyAction.ProposePeace));
            }
            if (relation != Relation.Alliance && given.Relation != Relation.Alliance && received.Relation != Relation.Alliance)
            {
                actions.Add(("Propose alliance", DiplomacyAction.ProposeAlliance));
            }
            // Hidden while any notice is pending for this pair.
            if (relation == Relation.Alliance && !moment)
            {
                actions.Add(("Break alliance", DiplomacyAction.BreakAlliance));
            }
            // Hidden when already at war, or when a pending notice already leads to war.
            if (relation != Relation.War && !(moment && notice.To == Relation.War))
            {
                actions.Add(("Declare war", DiplomacyAction.DeclareWar));
            }
            rows.Add(new DiplomacyRow(other, text, actions));
        }
        return rows;
    }

    /// <summary>
    /// other is the target player; for Accept and TurnDown it is the proposer whose offer is being
    /// answered.
    /// </summary>
    public static void Do(GameClient client, int other, DiplomacyAction action)
    {
        switch (action)
        {
            case DiplomacyAction.ProposePeace: client.ProposeDiplomacy(other, Relation.Peace); break;
            case DiplomacyAction.ProposeAlliance: client.ProposeDiplomacy(other, Relation.Alliance); break;
            case DiplomacyAction.Accept: client.AnswerDiplomacy(other, true); break;
            case DiplomacyAction.TurnDown: client.AnswerDiplomacy(other, false); break;
            // Breaking an alliance is sent as a proposal of peace.
            case DiplomacyAction.BreakAlliance: client.ProposeDiplomacy(other, Relation.Peace); break;
            case DiplomacyAction.DeclareWar: client.DeclareWar(other); break;
        }
    }

    /// <summary>
    /// Any relation other than Alliance is shown as peace.
    /// </summary>
    private static string Name(Relation relation) => relation == Relation.Alliance ? "an alliance" : "peace";
    /// <summary>
    /// Ceiling division by 14, with negative values clamped to 0: 0 gives 0, 1 gives 1, 14 gives 1
    /// and 15 gives 2.
    /// </summary>
    private static int Seconds(int ticks) => (Math.Max(0, ticks) + 13) / 14;
}
