/*
 * Issues numbered game commands and keeps each one until its result comes back. Every builder
 * method takes the next sequence number and packs its arguments into a CommandMessage in a fixed
 * order: sequence, kind, a tile, a building type, one integer and an optional integer array. It
 * then passes the message through Issue, which records it as pending before handing it back to the
 * caller to send. TryResolve later pairs a result with its command by sequence. DropPending
 * empties the ledger and returns whatever never got a result.
 */
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>Command correlation ledger: matches request sequences with their results across the server command set.</summary>
public sealed class CommandTracker
{
    /// <summary>
    /// Commands that were issued but not yet matched with a result, keyed by sequence number. Issue
    /// adds entries; TryResolve and DropPending remove them.
    /// </summary>
    private readonly Dictionary<uint, CommandMessage> _pending = new();
    /// <summary>
    /// Every builder post-increments this, so the first command gets sequence 1 and each later
    /// command gets the next number. DropPending does not reset it.
    /// </summary>
    private uint _nextSequence = 1;
    public int PendingCount => _pending.Count;

    /// <summary>
    /// Commands without a tile pass default for it, and commands without a building type pass 0.
    /// Unused integer slots are 0 and an unused array is null. PlaceBuilding carries its optional
    /// turn in the integer slot.
    /// </summary>
    public CommandMessage PlaceBuilding(BuildingType type, HexCoord tile, int turn = 0) => Issue(new CommandMessage(_nextSequence++, CommandKind.PlaceBuilding, tile, type, turn, null));
    public CommandMessage SpawnCarriers(HexCoord tile, int count) => Issue(new CommandMessage(_nextSequence++, CommandKind.SpawnCarriers, tile, 0, count, null));
    public CommandMessage Survey(HexCoord tile) => Issue(new CommandMessage(_nextSequence++, CommandKind.Survey, tile, 0, 0, null));
    public CommandMessage Demolish(HexCoord tile) => Issue(new CommandMessage(_nextSequence++, CommandKind.Demolish, tile, 0, 0, null));
    /// <summary>
    /// Flags such as priority, active, outpost, auto and accept are sent as 1 for true and 0 for
    /// false, in the integer slot or, for AnswerDiplomacy, in the array.
    /// </summary>
    public CommandMessage SetPriority(HexCoord tile, bool priority) => Issue(new CommandMessage(_nextSequence++, CommandKind.SetPriority, tile, 0, priority ? 1 : 0, null));
    /// <summary>
    /// Soldier and warship lists are copied into a new array with ToArray, so later changes to the
    /// caller's list do not alter the issued command.
    /// </summary>
    public CommandMessage MoveSoldiers(IReadOnlyList<int> soldiers, HexCoord tile) => Issue(new CommandMessage(_nextSequence++, CommandKind.MoveSoldiers, tile, 0, 0, soldiers.ToArray()));
    public CommandMessage AttackBuilding(IReadOnlyList<int> soldiers, HexCoord tile) => Issue(new CommandMessage(_nextSequence++, CommandKind.AttackBuilding, tile, 0, 0, soldiers.ToArray()));
    /// <summary>
    /// With no center the array is null; otherwise it holds the center as [X, Y], so a center of
    /// (4, 7) becomes [4, 7].
    /// </summary>
    public CommandMessage SetWorkArea(HexCoord building, HexCoord? center) => Issue(new CommandMessage(_nextSequence++, CommandKind.SetWorkArea, building, 0, 0, center is { } c ? [c.X, c.Y] : null));
    /// <summary>
    /// The array order is fixed: swordsmen first, bowmen second.
    /// </summary>
    public CommandMessage SetGarrison(HexCoord tower, int swordsmen, int bowmen) => Issue(new CommandMessage(_nextSequence++, CommandKind.SetGarrison, tower, 0, 0, [swordsmen, bowmen]));
    public CommandMessage SetRecruitRank(HexCoord tile, int rank) => Issue(new CommandMessage(_nextSequence++, CommandKind.SetRecruitRank, tile, 0, rank, null));
    public CommandMessage SetActive(HexCoord tile, bool active) => Issue(new CommandMessage(_nextSequence++, CommandKind.SetActive, tile, 0, active ? 1 : 0, null));
    /// <summary>
    /// Workshop orders address the workshop by building type rather than by tile, so the tile is
    /// default. The good goes in the integer slot as its enum number.
    /// </summary>
    public CommandMessage QueueOrder(BuildingType workshop, Good good) => Issue(new CommandMessage(_nextSequence++, CommandKind.QueueOrder, default, workshop, (int)good, null));
    public CommandMessage CancelOrder(BuildingType workshop, int index) => Issue(new CommandMessage(_nextSequence++, CommandKind.CancelOrder, default, workshop, index, null));
    /// <summary>
    /// The spell goes in the integer slot and the casting priest is the single array element.
    /// </summary>
    public CommandMessage CastSpell(int priest, Spell spell, HexCoord tile) => Issue(new CommandMessage(_nextSequence++, CommandKind.CastSpell, tile, 0, (int)spell, [priest]));
    public CommandMessage SendScout(HexCoord tile, bool outpost = false) => Issue(new CommandMessage(_nextSequence++, CommandKind.SendScout, tile, 0, outpost ? 1 : 0, null));
    public CommandMessage MakePioneers(HexCoord near, int count) => Issue(new CommandMessage(_nextSequence++, CommandKind.MakePioneers, near, 0, count, null));
    public CommandMessage DismissPioneers(IEnumerable<int> pioneers) => Issue(new CommandMessage(_nextSequence++, CommandKind.DismissPioneers, default, 0, 0, pioneers.ToArray()));
    /// <summary>
    /// The other player goes in the integer slot and the wanted relation is a one-element array.
    /// </summary>
    public CommandMessage ProposeDiplomacy(int other, Relation relation) => Issue(new CommandMessage(_nextSequence++, CommandKind.ProposeDiplomacy, default, 0, other, new[] { (int)relation }));
    public CommandMessage AnswerDiplomacy(int proposer, bool accept) => Issue(new CommandMessage(_nextSequence++, CommandKind.AnswerDiplomacy, default, 0, proposer, new[] { accept ? 1 : 0 }));
    public CommandMessage DeclareWar(int other) => Issue(new CommandMessage(_nextSequence++, CommandKind.DeclareWar, default, 0, other, null));
    /// <summary>
    /// The array holds good, amount, batches, keepAbove and intervalSeconds in that order.
    /// OfferSwap uses the same command kind and the same first five positions, then appends the
    /// return good and return amount as positions six and seven.
    /// </summary>
    public CommandMessage PostOffer(int receiver, Good good, int amount, int batches, int keepAbove, int intervalSeconds) => Issue(new CommandMessage(_nextSequence++, CommandKind.PostOffer, default, 0, receiver, new[] { (int)good, amount, batches, keepAbove, intervalSeconds }));
    /// <summary>Post a plan with a return leg: `batches` swaps — this much of `good` for this much of `returnGood`.</summary>
    public CommandMessage OfferSwap(int receiver, Good good, int amount, Good returnGood, int returnAmount, int batches, int keepAbove, int intervalSeconds) => Issue(new CommandMessage(_nextSequence++, CommandKind.PostOffer, default, 0, receiver, new[] { (int)good, amount, batches, keepAbove, intervalSeconds, (int)returnGood, returnAmount }));
    public CommandMessage AcceptOffer(int agreement) => Issue(new CommandMessage(_nextSequence++, CommandKind.AcceptOffer, default, 0, agreement, null));
    public CommandMessage StartExpedition(HexCoord dock, HexCoord shore) => Issue(new CommandMessage(_nextSequence++, CommandKind.StartExpedition, dock, 0, 0, [shore.X, shore.Y]));
    public CommandMessage LoadFerry(int ferry) => Issue(new CommandMessage(_nextSequence++, CommandKind.LoadFerry, default, 0, 0, [ferry]));
    public CommandMessage UnloadFerry(int ferry) => Issue(new CommandMessage(_nextSequence++, CommandKind.UnloadFerry, default, 0, 0, [ferry]));
    /// <summary>
    /// The target unit goes in the integer slot and the warships in the array.
    /// </summary>
    public CommandMessage AttackUnit(IReadOnlyList<int> warships, int target) => Issue(new CommandMessage(_nextSequence++, CommandKind.AttackUnit, default, 0, target, warships.ToArray()));
    public CommandMessage Patrol(IReadOnlyList<int> warships, HexCoord tile) => Issue(new CommandMessage(_nextSequence++, CommandKind.Patrol, tile, 0, 0, warships.ToArray()));
    public CommandMessage BuildBoat(HexCoord dock, SettlerKind kind) => Issue(new CommandMessage(_nextSequence++, CommandKind.BuildBoat, dock, 0, (int)kind, null));
    public CommandMessage SetGuards(HexCoord post, int guards) => Issue(new CommandMessage(_nextSequence++, CommandKind.SetGuards, post, 0, guards, null));
    public CommandMessage ExpandPost(HexCoord post, BuildingType expansion) => Issue(new CommandMessage(_nextSequence++, CommandKind.ExpandPost, post, expansion, 0, null));
    public CommandMessage CancelAgreement(int agreement) => Issue(new CommandMessage(_nextSequence++, CommandKind.CancelAgreement, default, 0, agreement, null));
    public CommandMessage SetOrderMode(BuildingType workshop, bool auto) => Issue(new CommandMessage(_nextSequence++, CommandKind.SetOrderMode, default, workshop, auto ? 1 : 0, null));
    /// <summary>
    /// Removing the matching command means each sequence resolves at most once. A sequence that is
    /// not pending returns false and leaves command as default; this covers a repeated result or
    /// one arriving after DropPending.
    /// </summary>
    public bool TryResolve(CommandResultMessage result, out CommandMessage command) => _pending.Remove(result.Sequence, out command);

    /// <summary>Discards all uncorrelated commands and returns them in sequence order.</summary>
    public IReadOnlyList<CommandMessage> DropPending()
    {
        // Sorting by sequence restores issue order, because dictionary enumeration order is not
        // guaranteed.
        var failed = _pending.Values.OrderBy(c => c.Sequence).ToList();
        _pending.Clear();
        return failed;
    }

    /// <summary>
    /// Dictionary.Add throws if this sequence is already pending.
    /// </summary>
    private CommandMessage Issue(CommandMessage command) { _pending.Add(command.Sequence, command); return command; }
}
