namespace Settlings.Shared.Game;

// How diplomacy behaves in play.
public static class DiplomacyRules
{
    // How long a change of mind takes to reach an enemy's village
    // (diplomacy.md#Enemy decisions).
    public const int NoticeTicks = 840;

    // Whether moving from one relation to a higher one takes both sides'
    // agreement (diplomacy.md#Needs agreement).
    public static bool NeedsAgreement(Relation from, Relation to)
    {
        // Relations compare by their order in the enum, so this holds only if higher values mean
        // friendlier standing; moving down never needs agreement.
        return to > from;
    }

    // The standing between two factions about to come to life
    // (diplomacy.md#Starting): one known team is allied; otherwise at peace
    // in an economy game and at war in any other.
    public static Relation Starting(int teamA, int teamB, GameMode mode)
    {
        // A negative team means none, so two factions on team -1 are not allied.
        if (teamA >= 0 && teamA == teamB)
        {
            return Relation.Alliance;
        }
        if (mode != GameMode.Economy)
        {
            return Relation.War;
        }
        return Relation.Peace;
    }
}
