using Settlings.Shared.Grid;

namespace Settlings.Shared.Game;

/// <summary>A faction's spells, each paid for in mana.</summary>
public static class SpellRules
{
    /// <summary>How many spells there are.</summary>
    public const int Count = 7;

    /// <summary>How far off a spell can be cast.</summary>
    public const int CastReach = 12;

    /// <summary>How long a cast takes, before it takes effect.</summary>
    public const int CastTicks = 28;

    /// <summary>How many ticks pass between a thorns cast's hits.</summary>
    public const int ThornsEveryTicks = 28;

    /// <summary>How much damage a thorns cast deals each time it goes off.</summary>
    public const int ThornsDamage = 8;

    /// <summary>How many ticks pass between a burning cast's hits.</summary>
    public const int BurnEveryTicks = 14;

    /// <summary>How much damage a burning cast deals each time it goes off.</summary>
    public const int BurnDamage = 3;

    /// <summary>How many decoys the illusions cast makes.</summary>
    public const int Phantoms = 6;

    /// <summary>Whether the spell is one that is cast; burning is not.</summary>
    public static bool IsCast(Spell spell) => spell is not Spell.Burning;

    /// <summary>The terrain a bloom turns <paramref name="terrain"/> into, or null where it has no effect.</summary>
    public static Terrain? Bloomed(Terrain terrain) => terrain switch
    {
        Terrain.Desert or Terrain.Steppe or Terrain.RoughGrass => Terrain.Savanna,
        Terrain.Grass => Terrain.Flowers,
        _ => null,
    };
    /// <summary>
    /// This returns the first faction in FactionRules.All whose book holds the spell, or null when
    /// no book has it.
    /// </summary>
    public static Faction? FactionOf(Spell spell)
    {
        // Each call walks every faction's list, so its cost grows with the number of factions and
        // spells.
        foreach (var faction in FactionRules.All) if (FactionRules.Spells(faction).Contains(spell)) return faction;
        return null;
    }

    /// <summary>The spells a faction's book carries, in the order the rules declare them.</summary>
    public static IReadOnlyList<Spell> Of(Faction faction) => FactionRules.Spells(faction);
    /// <summary>
    /// This is every spell in the enum, whatever faction owns it.
    /// </summary>
    public static IReadOnlyList<Spell> All { get; } = Enum.GetValues<Spell>();
    /// <summary>
    /// Cost, Radius, DurationTicks and Name all read the same base game data.
    /// </summary>
    public static int BaseCost(Spell spell) => GameData.Base.Spell(spell).Cost;

    /// <summary>What casting the spell after <paramref name="casts"/> earlier casts costs: its base cost, raised by half of it for each earlier cast, up to three times the base cost.</summary>
    public static int Cost(Spell spell, int casts) => Math.Min(3 * BaseCost(spell), BaseCost(spell) + casts * Math.Max(1, BaseCost(spell) / 2));
    /// <summary>The radius of a spell's effect.</summary>
    public static int Radius(Spell spell) => GameData.Base.Spell(spell).Radius;

    /// <summary>How long a spell's effect lasts.</summary>
    public static int DurationTicks(Spell spell) => GameData.Base.Spell(spell).DurationTicks;

    /// <summary>What a spell is called.</summary>
    public static string Name(Spell spell) => GameData.Base.Spell(spell).Name;
}
