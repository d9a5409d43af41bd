/*
 * Packs every kind of player order into one fixed shape of fields, so commands of all kinds share
 * a single type. Only `Kind` says how the generic `Count` and `Ids` slots are read: depending on
 * the factory, `Count` holds a count, a flag, an enum value, a player or an agreement id, and
 * `Ids` holds soldier ids or a small fixed-layout list of numbers. Commands that concern no map
 * location leave `Tile` at its default.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

/// <summary>One order from one player. Every command carries its issuer, so which player
/// sent it is never ambiguous.</summary>
public readonly record struct PlayerCommand(
    int Player,
    uint Sequence,
    CommandKind Kind,
    HexCoord Tile,
    BuildingType BuildingType = 0,
    int Count = 0,
    int[]? Ids = null)
{
    /// <summary>
    /// Falls back to an empty array when `Ids` is null, so callers can loop over the ids of a
    /// command such as `Survey`, which never sets them, without a null check.
    /// </summary>
    public int[] SettlerIds => Ids ?? [];

    // Largest number of carriers one command can relocate.
    public const int MaxCarriersPerCommand = 50;

    /// <summary>
    /// `turn` is the sixth positional argument, so it lands in `Count`; left at 0 when not given.
    /// </summary>
    public static PlayerCommand PlaceBuilding(
        int player, uint sequence, BuildingType type, HexCoord tile, int turn = 0)
        => new(player, sequence, CommandKind.PlaceBuilding, tile, type, turn);

    /// <summary>
    /// The requested number goes straight into `Count`; nothing here holds it to
    /// `MaxCarriersPerCommand`.
    /// </summary>
    public static PlayerCommand SpawnCarriers(int player, uint sequence, HexCoord tile, int count)
        => new(player, sequence, CommandKind.SpawnCarriers, tile, Count: count);

    public static PlayerCommand Survey(int player, uint sequence, HexCoord tile)
        => new(player, sequence, CommandKind.Survey, tile);

    public static PlayerCommand Demolish(int player, uint sequence, HexCoord tile)
        => new(player, sequence, CommandKind.Demolish, tile);

    /// <summary>
    /// The flag travels as 1 or 0 in `Count`.
    /// </summary>
    public static PlayerCommand SetPriority(int player, uint sequence, HexCoord tile, bool priority)
        => new(player, sequence, CommandKind.SetPriority, tile, Count: priority ? 1 : 0);

    public static PlayerCommand MoveSoldiers(
        int player, uint sequence, IReadOnlyList<int> soldiers, HexCoord tile)
        => new(player, sequence, CommandKind.MoveSoldiers, tile, Ids: soldiers.ToArray());

    public static PlayerCommand AttackBuilding(
        int player, uint sequence, IReadOnlyList<int> soldiers, HexCoord tile)
        => new(player, sequence, CommandKind.AttackBuilding, tile, Ids: soldiers.ToArray());

    /// <summary>
    /// The spell's enum value goes in `Count` and the priest's id is the sole element of `Ids`.
    /// </summary>
    public static PlayerCommand CastSpell(
        int player, uint sequence, int priest, Spell spell, HexCoord tile)
        => new(player, sequence, CommandKind.CastSpell, tile, Count: (int)spell, Ids: [priest]);

    // Sends a scout to the tile; `outpost` is passed on as the command's count.
    public static PlayerCommand SendScout(
        int player, uint sequence, HexCoord tile, bool outpost = false)
        => new(player, sequence, CommandKind.SendScout, tile, Count: outpost ? 1 : 0);

    // The receiver accepts or refuses.
    public static PlayerCommand ProposeDiplomacy(
        int player, uint sequence, int other, Relation relation)
        => new(player, sequence, CommandKind.ProposeDiplomacy, default, Count: other, Ids: [(int)relation]);

    /// <summary>
    /// The proposer goes in `Count` and the answer as 1 or 0 in `Ids[0]`.
    /// </summary>
    public static PlayerCommand AnswerDiplomacy(
        int player, uint sequence, int proposer, bool accept)
        => new(player, sequence, CommandKind.AnswerDiplomacy, default, Count: proposer, Ids: [accept ? 1 : 0]);

    /// <summary>
    /// The other player's number goes in `Count`.
    /// </summary>
    public static PlayerCommand DeclareWar(int player, uint sequence, int other)
        => new(player, sequence, CommandKind.DeclareWar, default, Count: other);

    /// <summary>
    /// `Count` holds the receiver. `Ids` has five entries in this order: good, amount, batches,
    /// keepAbove, intervalSeconds. `OfferSwap` uses the same kind and adds two entries, so the
    /// length of `Ids` (5 or 7) is what sets the two apart.
    /// </summary>
    public static PlayerCommand PostOffer(
        int player, uint sequence, int receiver, Good good, int amount,
        int batches = 1, int keepAbove = 0, int intervalSeconds = 0)
        => new(player, sequence, CommandKind.PostOffer, default, Count: receiver,
               Ids: [(int)good, amount, batches, keepAbove, intervalSeconds]);

    /// <summary>
    /// The agreement id goes in `Count`, as it also does in `AcceptOffer`.
    /// </summary>
    public static PlayerCommand CancelAgreement(int player, uint sequence, int agreement)
        => new(player, sequence, CommandKind.CancelAgreement, default, Count: agreement);

    // Offers a two-way swap. The offerer supplies `good` and is asking back `returnGood`.
    public static PlayerCommand OfferSwap(
        int player, uint sequence, int receiver, Good good, int amount,
        Good returnGood, int returnAmount, int batches = 1, int keepAbove = 0, int intervalSeconds = 0)
        => new(player, sequence, CommandKind.PostOffer, default, Count: receiver,
               Ids: [(int)good, amount, batches, keepAbove, intervalSeconds, (int)returnGood, returnAmount]);

    public static PlayerCommand AcceptOffer(int player, uint sequence, int agreement)
        => new(player, sequence, CommandKind.AcceptOffer, default, Count: agreement);

    /// <summary>
    /// The guard count goes in `Count`.
    /// </summary>
    public static PlayerCommand SetGuards(int player, uint sequence, HexCoord post, int guards)
        => new(player, sequence, CommandKind.SetGuards, post, Count: guards);

    /// <summary>
    /// `expansion` is passed positionally into `BuildingType`.
    /// </summary>
    public static PlayerCommand ExpandPost(
        int player, uint sequence, HexCoord post, BuildingType expansion)
        => new(player, sequence, CommandKind.ExpandPost, post, expansion);

    /// <summary>
    /// The pioneer count goes in `Count`.
    /// </summary>
    public static PlayerCommand MakePioneers(int player, uint sequence, HexCoord tile, int count)
        => new(player, sequence, CommandKind.MakePioneers, tile, Count: count);

    /// <summary>
    /// `ToArray` makes a separate array, so later changes to the caller's list do not reach the
    /// command.
    /// </summary>
    public static PlayerCommand DismissPioneers(int player, uint sequence, IReadOnlyList<int> pioneers)
        => new(player, sequence, CommandKind.DismissPioneers, default, Ids: pioneers.ToArray());

    /// <summary>
    /// The centre travels as [X, Y]. A null centre leaves `Ids` null, so `SettlerIds` is empty.
    /// </summary>
    public static PlayerCommand SetWorkArea(int player, uint sequence, HexCoord building, HexCoord? center)
        => new(player, sequence, CommandKind.SetWorkArea, building, Ids: center is { } c ? [c.X, c.Y] : null);

    /// <summary>
    /// `Ids[0]` holds the swordsmen and `Ids[1]` the bowmen.
    /// </summary>
    public static PlayerCommand SetGarrison(
        int player, uint sequence, HexCoord tower, int swordsmen, int bowmen)
        => new(player, sequence, CommandKind.SetGarrison, tower, Ids: [swordsmen, bowmen]);

    /// <summary>
    /// The rank goes in `Count`.
    /// </summary>
    public static PlayerCommand SetRecruitRank(int player, uint sequence, HexCoord tile, int rank)
        => new(player, sequence, CommandKind.SetRecruitRank, tile, Count: rank);

    /// <summary>
    /// The flag travels as 1 or 0 in `Count`.
    /// </summary>
    public static PlayerCommand SetActive(int player, uint sequence, HexCoord tile, bool active)
        => new(player, sequence, CommandKind.SetActive, tile, Count: active ? 1 : 0);

    /// <summary>
    /// The workshop fills `BuildingType` and the good's enum value lands positionally in `Count`.
    /// </summary>
    public static PlayerCommand QueueOrder(
        int player, uint sequence, BuildingType workshop, Good good)
        => new(player, sequence, CommandKind.QueueOrder, default, workshop, (int)good);

    /// <summary>
    /// The queue index lands positionally in `Count`.
    /// </summary>
    public static PlayerCommand CancelOrder(
        int player, uint sequence, BuildingType workshop, int index)
        => new(player, sequence, CommandKind.CancelOrder, default, workshop, index);

    /// <summary>
    /// The mode travels as 1 or 0 in `Count`.
    /// </summary>
    public static PlayerCommand SetOrderMode(
        int player, uint sequence, BuildingType workshop, bool auto)
        => new(player, sequence, CommandKind.SetOrderMode, default, workshop, auto ? 1 : 0);

    /// <summary>
    /// This shortcut and the next two fix the workshop to `BuildingType.Toolsmith`.
    /// </summary>
    public static PlayerCommand QueueTool(int player, uint sequence, Good tool)
        => QueueOrder(player, sequence, BuildingType.Toolsmith, tool);

    public static PlayerCommand CancelToolOrder(int player, uint sequence, int index)
        => CancelOrder(player, sequence, BuildingType.Toolsmith, index);

    public static PlayerCommand SetToolMode(int player, uint sequence, bool auto)
        => SetOrderMode(player, sequence, BuildingType.Toolsmith, auto);
}
