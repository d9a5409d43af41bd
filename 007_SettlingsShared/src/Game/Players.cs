/*
 * Holds the player-level enums and watch constants. Every enum here is stored in a byte except
 * Fairness, which uses a plain int.
 */
namespace Settlings.Shared.Game;

public enum AiLevel : byte { Easy, Normal, Hard }

/// <summary>
/// WorkAreas passes a faction with a building type to fetch its shape, so the faction can change a
/// farm's front.
/// </summary>
public enum Faction : byte { Forest, Steppe, Desert }

public enum Fairness { Fair, Generous, Steep }

public enum PlayerStatus : byte { Playing, Defeated, Won }

public enum Relation : byte { War, Peace, Alliance }


public enum ExpeditionPhase : byte { None, Gathering, Ready, Afloat }

public enum Spell : byte { Regrow, Thorns, Swift, DustStorm, Mirage, Bloom, Burning }

public static class WatchRules
{
    public const int Radius = 48;
    public const int AlarmSeconds = 30;
}
