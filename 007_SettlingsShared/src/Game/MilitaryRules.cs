namespace Settlings.Shared.Game;

/// <summary>
/// The numbers the military simulation hangs on — the knowledge first,
/// the orders and the fighting built over it. The world feels these everywhere, so
/// they live under Shared like the rest (<see cref="Wildlife"/>).
///
/// Stats are above all levels: a packed rank holds a level in its low two bits and
/// the armour bit above them.
/// </summary>
public static class MilitaryRules
{
    /// <summary>
    /// The highest level a soldier can hold.
    /// </summary>
    public const int MaxRank = 3;

    /// <summary>
    /// How long a snared target is held: seventy ticks.
    /// </summary>
    public const int SnareTicks = 70;

    /// <summary>
    /// The armour bit in a packed rank. Armoured, <see cref="MaxHp"/> takes the next
    /// step of the curve (at level three, the top step doubled), and <see cref="Damage"/>
    /// never moves — armour is defence alone.
    /// </summary>
    public const int ArmourBit = 0b100;

    /// <summary>Whether armour is fitted at all. Off by default: the knowledge ships dormant
    /// until a build flips it.</summary>
    public static readonly bool ArmourEnabled;

    /// <summary>How many hits armour takes off a blow.</summary>
    public const int ArmourHides = 2;

    /// <summary>A timber fortification's strength.</summary>
    public const int EdgeStrength = 110;

    /// <summary>A scout: the walking eye.</summary>
    public const int ScoutHp = 1;

    /// <summary>A trader — a cabin's man, with the scout's eye and a little
    /// more fight than one: ten hit points.</summary>
    public const int TraderHp = 10;

    /// <summary>A caravan is a trader with an escort. The size is a tuning number
    /// beside the stats.</summary>
    public const int CaravanLead = 3;

    /// <summary>Men on a guard detail — the most a watch-tower or keep holds.</summary>
    public const int MaxGarrison = 5;

    /// <summary>
    /// Whether a kind is a soldier: the swordsman, the bowman and the
    /// faction specials.
    /// </summary>
    public static bool IsSoldier(SettlerKind kind) =>
        kind == SettlerKind.Swordsman || kind == SettlerKind.Bowman ||
        kind == SettlerKind.Trapper || kind == SettlerKind.HorseArcher ||
        kind == SettlerKind.NaphthaThrower;

    /// <summary>
    /// Whether a kind guards a caravan.
    /// </summary>
    public static bool IsGuard(SettlerKind kind) =>
        kind is SettlerKind.CaravanSwordsman or SettlerKind.CaravanArcher;

    /// <summary>
    /// A fighter of any kind — a soldier or a guard.
    /// </summary>
    public static bool Fights(SettlerKind kind) => IsSoldier(kind) || IsGuard(kind);

    /// <summary>
    /// The kind a caravan guard is of a given good's weapon: a bow guards
    /// with a bow; anything else falls back to a swordsman.
    /// </summary>
    public static SettlerKind GuardWith(Good weapon) =>
        weapon == Good.Bow ? SettlerKind.CaravanArcher : SettlerKind.CaravanSwordsman;

    /// <summary>The weapon a guard kind is armed with — its mirror in
    /// <see cref="GuardWith"/>.</summary>
    public static Good GuardWeapon(SettlerKind guard) =>
        guard == SettlerKind.CaravanArcher ? Good.Bow : Good.Sword;

    /// <summary>
    /// Whether a kind is one of the faction specials.
    /// </summary>
    public static bool IsSpecial(SettlerKind kind) =>
        kind is SettlerKind.Trapper or SettlerKind.HorseArcher or SettlerKind.NaphthaThrower;

    /// <summary>
    /// A faction's special kind.
    /// </summary>
    public static SettlerKind SpecialUnit(Faction faction) => GameData.Base.People(faction).SpecialUnit;

    /// <summary>A faction's special good — what its special unit needs.</summary>
    public static Good SpecialGood(Faction faction) => GameData.Base.People(faction).SpecialGood;

    /// <summary>Whether a faction's special unit carries bows too.</summary>
    public static bool SpecialTakesBow(Faction faction) => GameData.Base.People(faction).SpecialTakesBow;

    /// <summary>Whether a good is some faction's special weapon.</summary>
    public static bool IsSpecialGood(Good good) =>
        Enum.GetValues<Faction>().Any(f => SpecialGood(f) == good);

    /// <summary>How long a kind's shot holds someone.</summary>
    public static int SnareTicksFor(SettlerKind kind) =>
        kind == SettlerKind.HorseArcher ? SnareTicks * 3 / 2 : SnareTicks;

    /// <summary>
    /// The level a packed rank means: its low two bits.
    /// </summary>
    public static int Level(int rank) => rank & 0b11;

    /// <summary>Whether a packed rank wears the armour bit.</summary>
    public static bool Armoured(int rank) => (rank & ArmourBit) != 0;

    /// <summary>
    /// A soldier's hit points by kind and level. The armour bit gives the next level's
    /// hit points, and at the top level the top step doubled.
    /// </summary>
    public static int MaxHp(SettlerKind kind, int rank)
    {
        // A missing entry throws rather than returning zero, so a kind without stats fails loudly.
        var info = GameData.Base.Unit(kind);
        if (info is null)
            throw new ArgumentException($"No stats for {kind} rank {rank}.");
        // Level 0 is lifted to 1, so an unranked soldier reads as level one.
        var level = Math.Clamp(Level(rank), 1, MaxRank);
        // Without armour, level n reads index n − 1 of the three-entry table.
        if (!Armoured(rank))
            return info.Hp[level - 1];
        // Armour gives the next level's hit points; at the top it extends the last step: with Hp
        // 10, 14, 20 an armoured level three gets 20 + 6 = 26.
        return level < MaxRank
            ? info.Hp[level]
            : info.Hp[2] + (info.Hp[2] - info.Hp[1]);
    }

    /// <summary>
    /// A soldier's strike by kind and level.
    /// </summary>
    public static int Damage(SettlerKind kind, int rank)
    {
        // Same lookup and failure as MaxHp.
        var info = GameData.Base.Unit(kind);
        if (info is null)
            throw new ArgumentException($"No stats for {kind} rank {rank}.");
        // Only the level picks the strike, so the armour bit never changes damage.
        return info.Damage[Math.Clamp(Level(rank), 1, MaxRank) - 1];
    }

    /// <summary>
    /// The most tiles in which a man <i>engages</i> another: his strike's reach, or eight,
    /// whichever is larger.
    /// </summary>
    public static int EngageRadius(SettlerKind kind) => Math.Max(Reach(kind), 8);

    /// <summary>
    /// A kind with no stats strikes at one tile, so EngageRadius gives it eight.
    /// </summary>
    public static int Reach(SettlerKind kind) =>
        GameData.Base.Unit(kind)?.Reach ?? 1;

    /// <summary>
    /// A side's strength, bounded between 40 and 100: gold, planks and stone, military
    /// buildings and houses all add to it.
    /// </summary>
    /// <param name="militaryBuildings">Finished watch-towers and keeps.</param>
    /// <param name="houses">The finished cabins, huts and houses.</param>
    public static int StrengthAbroad(int gold, int planksAndStone, int militaryBuildings,
        int houses) =>
        Math.Clamp(40 + gold / 2 + planksAndStone / 50 + 3 * militaryBuildings + houses, 40, 100);

    /// <summary>
    /// The hit points a settler spawns with, by kind: a scout one, a trader ten,
    /// a wild beast and a boat their own, a fighter his full, nothing for the rest.
    /// </summary>
    public static int StartingHp(SettlerKind kind, int rank)
    {
        // The phantom spawns with a scout's single hit point.
        if (kind == SettlerKind.Scout || kind == SettlerKind.Phantom) return ScoutHp;
        // The order matters: scouts and traders come before the beast and boat lookups, and
        // fighters last.
        if (kind == SettlerKind.Trader) return TraderHp;
        // A beast's hit points come from its own record, not the unit table.
        var wild = BeastRules.WildOf(kind);
        if (wild is not null) return wild.Hp;
        // Boats take their hit points from WarshipRules, so a boat never reaches MaxHp.
        if (Boats.IsBoat(kind)) return WarshipRules.Hp(kind);
        // Non-fighters spawn with zero and CanBeHurt leaves them out, so they are never hit.
        return Fights(kind) ? MaxHp(kind, rank) : 0;
    }

    /// <summary>
    /// Whether a kind takes harm at all: fighters, scouts, traders, wild beasts
    /// and boats do.
    /// </summary>
    public static bool CanBeHurt(SettlerKind kind) =>
        Fights(kind) ||
        kind == SettlerKind.Scout || kind == SettlerKind.Trader || kind == SettlerKind.Phantom ||
        Wildlife.IsWild(kind) ||
        Boats.IsBoat(kind);

    /// <summary>How much gold a rank costs to train.</summary>
    public static int GoldForRank(int rank) => rank - 1;

    /// <summary>The weapon a kind trains from: the bow for a bowman, the sword for
    /// everyone else.</summary>
    public static Good Weapon(SettlerKind kind) =>
        kind == SettlerKind.Bowman ? Good.Bow : Good.Sword;

    /// <summary>
    /// The soldier a weapon <b>works</b> as — what a man who picks a weapon up
    /// then is.
    /// </summary>
    public static SettlerKind SoldierWith(Good weapon) => weapon switch
    {
        Good.Bow => SettlerKind.Bowman,
        Good.Snare => SettlerKind.Trapper,
        Good.Horse => SettlerKind.HorseArcher,
        Good.FirePot => SettlerKind.NaphthaThrower,
        _ => SettlerKind.Swordsman
    };

    /// <summary>
    /// The swordsmen and bowmen a house holds.
    /// </summary>
    /// <returns>(swordsmen, bowmen) a house of <paramref name="type"/> holds;
    /// (0,0) for a kind without one.</returns>
    public static (int Swordsmen, int Bowmen) Garrison(BuildingType type) =>
        GameData.Base.Building(type).Garrison;

    /// <summary>Whether a house holds a garrison at all.</summary>
    public static bool IsMilitary(BuildingType type)
    {
        // A type is military when its garrison has at least one swordsman or one bowman.
        var (s, b) = Garrison(type);
        return s != 0 || b != 0;
    }

    /// <summary>
    /// Two garrison counts as one packed value: bowmen in the low nibble, swordsmen above.
    /// Only this and <see cref="Unpack"/> know what a value means.
    /// </summary>
    public static int Pack((int Swordsmen, int Bowmen) target) =>
        target.Swordsmen * 16 + target.Bowmen;

    /// <summary>
    /// Inverse of Pack while bowmen stay below 16: (2, 3) packs to 35 and unpacks to (2, 3); 16 or
    /// more bowmen would spill into the swordsman count.
    /// </summary>
    public static (int Swordsmen, int Bowmen) Unpack(int packed)
    {
        // The arithmetic shift keeps the sign, so a negative packed value gives a negative
        // swordsman count.
        var men = packed >> 4;
        return (men, packed & 0b1111);
    }
}
