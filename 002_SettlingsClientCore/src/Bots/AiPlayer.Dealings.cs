using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core.Bots;

public sealed partial class AiPlayer : IBot
{
    /// <summary>
    /// The site for mining <paramref name="resource"/>: the spot around a known deposit from which
    /// the most deposit hexes — and the most of their holdings — are worked; none if fewer than
    /// twenty deposit hexes would be.
    /// </summary>
    private HexCoord? MineSpot(View view, Resource resource)
    {
        var type = resource switch
        {
            Resource.Coal => BuildingType.CoalMine,
            Resource.Iron => BuildingType.IronMine,
            Resource.Gold => BuildingType.GoldMine,
            _ => BuildingType.StoneMine
        };
        var radius = ProductionRules.For(type).Radius;
        var deposits = view.World.Markers
            .Where(m => m.Value.Deposit == resource && !_spent.Contains(m.Key)).ToList();
        if (deposits.Count == 0) return null;
        HexCoord? bestSpot = null;
        var best = (Count: 0, Amount: 0);
        foreach (var (anchor, (_, _)) in deposits)
            foreach (var candidate in Spots.Ring(anchor, radius))
            {
                int count = 0, amount = 0;
                foreach (var (position, (_, what)) in deposits)
                    if (HexCoord.Distance(position, candidate) <= radius) { count++; amount += what; }
                // Tuples compare by count first and only then by amount, so more worked hexes
                // always beat more holdings. A tie with the best so far never replaces it, so the
                // first spot found keeps it.
                if ((count, amount).CompareTo(best) <= 0) continue;
                // The tile must really hold the mine.
                if (!Fits(view, type, candidate)) continue;
                bestSpot = candidate;
                best = (count, amount);
            }
        // The threshold applies to the best count found. Every candidate that fits and beats the
        // previous best gets recorded, so when no spot reaches twenty hexes the result is null,
        // even though a fitting spot may exist.
        return best.Count < MineTiles ? null : bestSpot;
    }

    /// <summary>
    /// An own tile that fits the building, best-scoring if there is any — otherwise none.
    /// </summary>
    private HexCoord? Best(View view, BuildingType type, System.Func<HexCoord, int> score)
    {
        HexCoord? best = null;
        // Starting at int.MinValue lets any score win the first fitting tile, except a score of
        // exactly int.MinValue, which never passes the strict comparison.
        int bestScore = int.MinValue;
        foreach (var tile in view.OwnTiles)
        {
            int s = score(tile);
            // Scoring runs before the Fits check, so the costlier fit test only runs for tiles
            // that would raise the best. Ties keep the earlier tile in OwnTiles order.
            if (s <= bestScore) continue;
            if (!Fits(view, type, tile)) continue;
            best = tile;
            bestScore = s;
        }
        return best;
    }

    /// <summary>
    /// The known deposit of <paramref name="resource"/> nearest the start, neither given up nor set
    /// aside as unreached; ties go by row, then column.
    /// </summary>
    private HexCoord? Deposit(View view, Resource resource) =>
        view.World.Markers
            .Where(m => m.Value.Deposit == resource && !_spent.Contains(m.Key)
                && !_unreachedUntil.ContainsKey(m.Key))
            .OrderBy(m => HexCoord.Distance(m.Key, view.Start)).ThenBy(m => m.Key.Y).ThenBy(m => m.Key.X)
            .Select(m => (HexCoord?)m.Key).FirstOrDefault();

    /// <summary>
    /// A deposit — ours already found, else the nearest mountain we do not own — to send a
    /// prospector to; null if there is neither.
    /// </summary>
    private HexCoord? Prospect(View view, Resource resource)
    {
        if (Deposit(view, resource) is { } known) return known;
        // One survey at a time.
        var unmapped = view.OwnTiles.Any(t => view.World.Map[t] == Terrain.Mountain && !Surveyed(view, t));
        if (unmapped) return null;
        // The first hit in ring order is returned, so "nearest" depends on the order in which
        // Spots.Ring walks out to ninety from the start.
        foreach (var candidate in Spots.Ring(view.Start, 90))
        {
            if (!view.World.Map.Contains(candidate) || view.World.Map[candidate] != Terrain.Mountain
                || view.World.OwnerOf(candidate) == view.World.PlayerId) continue;
            return candidate; // not ours yet
        }
        return null;
    }

    /// <summary>
    /// The water tile nearest the start with land within the port's reach that a port can stand on
    /// and that is ours or nobody's.
    /// </summary>
    private static HexCoord? NearestWater(View view)
    {
        var m = view.World.Map;
        int radius = ProductionRules.For(BuildingType.Waterworks).Radius;
        foreach (var tile in Spots.Ring(view.Start, 90))
        {
            if (!m.Contains(tile) || m[tile] is not (Terrain.Water or Terrain.Shallows)) continue;
            // The land search uses radius - 1 rather than the full radius, so the port's land tile
            // sits strictly inside the reach measured from the water.
            if (!Spots.Ring(tile, radius - 1).Any(t =>
            {
                if (!m.Contains(t) || !BuildingRules.CanStandOn(BuildingType.Waterworks, m[t])) return false;
                int owner = view.World.OwnerOf(t);
                // A negative owner stands for an unowned tile.
                return owner < 0 || owner == view.World.PlayerId;
            })) continue;
            return tile;
        }
        return null;
    }

    /// <summary>The other active players we are not at war with.</summary>
    private static IEnumerable<int> Partners(ClientWorld world)
    {
        for (int p = 0; p < world.PlayerCount; p++)
            if (p != world.PlayerId && !world.AtWar(world.PlayerId, p) && world.StatusOf(p) == PlayerStatus.Playing)
                yield return p;
    }

    /// <summary>
    /// Answers the proposals made to us, offers peace to whoever we would rather not fight, and
    /// declares war on a player at peace with us once the profile allows attacks and the sides
    /// favour it.
    /// </summary>
    private void Diplomacy(View view)
    {
        var world = view.World;
        int me = world.PlayerId;
        var military = view.Military;
        // Our own strength here counts no garrisons, while the strength of others below counts
        // garrisons. The two figures are not computed alike.
        int strength = AiDealings.Strength(world, me, _ => 0);
        _peakMilitary = Math.Max(_peakMilitary, military.Count);

        foreach (var offer in world.Proposals.Where(p => p.To == me).ToList())
        {
            bool peace = offer.Relation == Relation.Peace;
            // A peace is weighed side against side, allies counted.
            int arrayed = peace ? AiDealings.SideStrength(world, me, b => Garrisoned(world, b)) : strength;
            int proposerStrength = peace ? AiDealings.SideStrength(world, offer.From, b => Garrisoned(world, b))
                : AiDealings.Strength(world, offer.From, b => Garrisoned(world, b));
            bool yes = AiDealings.Accepts(world, offer.From, offer.Relation, Level, arrayed, proposerStrength);
            _client.AnswerDiplomacy(offer.From, yes);
            if (peace) History.Add($"{world.Tick}: {(yes ? "takes" : "turns down")} peace from player {offer.From} ({arrayed} against {proposerStrength}, allies counted)");
        }

        for (int other = 0; other < world.PlayerCount; other++)
        {
            if (other == me || world.StatusOf(other) != PlayerStatus.Playing) continue;
            // An open proposal or notice between us waits for its answer.
            if (world.Proposals.Any(p => p.From == me && p.To == other)) continue;
            // Notices are keyed by the lower id in A and the higher in B, so the pair is
            // normalised before the lookup.
            if (world.Notices.Any(n => n.A == Math.Min(me, other) && n.B == Math.Max(me, other))) continue;

            int theirs = AiDealings.Strength(world, other, b => Garrisoned(world, b));
            bool theirsPresent = world.Buildings.Values.Any(b =>
                b.Player == other && MilitaryRules.IsMilitary(b.Type) && !b.IsSite);
            var relation = world.RelationOf(me, other);
            if (relation == Relation.War
                && world.Tick >= _proposeAgainAt.GetValueOrDefault(other)
                && AiDealings.WantsPeace(strength, theirs, military.Count, _peakMilitary)
                && !AiDealings.FightsOn(world, other))
            {
                _client.ProposeDiplomacy(other, Relation.Peace);
                // After offering peace, we wait 2520 ticks before offering it to the same player
                // again. A player not yet in the map reads as tick zero, so they can be offered
                // peace at once.
                _proposeAgainAt[other] = world.Tick + ProposeEveryTicks;
                History.Add($"{world.Tick}: proposes peace to player {other} ({strength} against {theirs})");
                // A player we just offered peace is not also weighed for war in the same pass.
                continue;
            }
            if (relation == Relation.Peace && world.Tick >= _profile.FirstAttackTicks
                && AiDealings.WantsWar(Level, AiDealings.SideStrength(world, me, b => Garrisoned(world, b)),
                    KnownSide(world, other), theirsPresent))
            {
                _client.DeclareWar(other);
                History.Add($"{world.Tick}: declares war on player {other} ({strength} against {theirs})");
            }
        }
    }

    /// <summary>
    /// The trade agency's business: offers answered, withdrawn and made, allies supplied, and
    /// guards posted while a war is on.
    /// </summary>
    private void Trade(View view)
    {
        var world = view.World;
        var agency = view.OwnBuildings(BuildingType.TradePost).FirstOrDefault(b => !b.IsSite);
        if (agency is null) return;
        // The stock array is indexed by the good's numeric value, so every Good must be below 36.
        var stock = new int[Goods.Count];
        foreach (Good good in Goods.All) stock[(int)good] = view.Stock(good);

        // At most one offer is accepted per call, even when several qualify.
        foreach (int id in AiDealings.OffersToAccept(world, stock, Level).Take(1))
            _client.AcceptOffer(id);
        foreach (int id in AiDealings.OffersToTurnDown(world, stock, Level))
            if (_turnedDown.Add(id)) _client.CancelAgreement(id);
        foreach (int id in AiDealings.OffersToWithdraw(world, stock)) _client.CancelAgreement(id);
        if (AiDealings.OfferToMake(world, stock) is { } swap)
            _client.OfferSwap(TradeRules.AnyPlayer, swap.Give, swap.GiveAmount, swap.Get, swap.GetAmount, 1, 0, 0);
        foreach (int id in AiDealings.SuppliesToEnd(world)) _client.CancelAgreement(id);
        foreach (var (ally, good) in AiDealings.AllySupply(world, stock))
            _client.PostOffer(ally, good, 8, 0, 20, 120);

        int guarding = Enumerable.Range(0, world.PlayerCount).Any(p => p != world.PlayerId
                && world.AtWar(world.PlayerId, p) && world.StatusOf(p) == PlayerStatus.Playing) &&
            view.Stock(Good.Plank) + view.Stock(Good.Stone) + agency.GuardsWanted >= 2
                ? (Level == AiLevel.Hard ? 2 : 1) : 0;
        if (Level == AiLevel.Easy) guarding = 0;
        // A change is sent only when it differs from both the agency's current request and the
        // last one sent. This avoids resending while the server has not yet caught up.
        if (guarding != agency.GuardsWanted && guarding != _guards)
        {
            _client.SetGuards(agency.Tile, guarding);
            _guards = guarding;
        }
    }

    private void OnResolved(CommandMessage command, CommandOutcome outcome)
    {
        // An attack answered this way leaves its defender with nothing left to attack.
        if (_attacks.Remove(command.Sequence, out int defender) && outcome == CommandOutcome.NoBuilding)
            _gone.Add(defender);
        // Only placements are tracked in _pending. Other commands end here once any attack
        // bookkeeping is done.
        if (!_pending.Remove(command.Sequence, out var placed)) return;
        if (outcome == CommandOutcome.Accepted) { Placed++; return; }
        // A refused placement is not tried on that tile again for a while.
        var world = _client.World;
        // The refused tile is held back for 840 ticks from the current tick. With no world yet
        // known, the refusal is dropped.
        if (world is not null) _refusedUntil[placed.Tile] = world.Tick + RefusalTicks;
    }

    /// <summary>
    /// The land I know, re-read only when the map's version changes.
    /// </summary>
    private LandMap Land(ClientWorld world) => _landMap?.Version == world.Map.Version
        ? _landMap : (_landMap = new LandMap(world.Map));

    /// <summary>A map whose corner is water is a sea map.</summary>
    private static bool SeaMap(ClientWorld world) =>
        world.Map[new HexCoord(0, 0)] == Terrain.Water;

    /// <summary>
    /// An own tile that fits a dock whose berth lies on the same water as the map's corner.
    /// </summary>
    private HexCoord? DockSpot(View view)
    {
        var land = Land(view.World);
        // The map corner (0, 0) names the sea. A dock only counts when its berth shares that same
        // body of water, which keeps out berths on inland lakes.
        int sea = land.WaterOf(new HexCoord(0, 0));
        foreach (var tile in view.OwnTiles)
            if (Fits(view, BuildingType.Dock, tile)
                && DockRules.Berth(view.World.Map, tile, view.World.Faction, 0) is { } berth
                && land.WaterOf(berth) == sea) return tile;
        return null;
    }
}
