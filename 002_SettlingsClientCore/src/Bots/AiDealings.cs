using System;
using System.Collections.Generic;
using System.Linq;
using Settlings.Protocol;
using Settlings.Shared.Game;

namespace Settlings.Client.Core.Bots;

// Answering offers and choosing their own offers.
public readonly record struct AiOffer(Good Give, int GiveAmount, Good Get, int GetAmount);

public static class AiDealings
{
    public const int Short = 8;
    public const int Plenty = 40;
    public const int MaxOwnOffers = 2;

    // The goods an AI can trade at all.
    public static readonly Good[] Traded = [Good.Iron, Good.Bread, Good.Sword];

    // The ids this player should accept. Only open offers directed at it or to anyone.
    public static IEnumerable<int> OffersToAccept(ClientWorld world, IReadOnlyList<int> stock, AiLevel level)
    {
        foreach (TradeAgreement agreement in Offers(world))
            if (Acceptable(agreement, stock, level))
                yield return agreement.Id;
    }

    public static IEnumerable<int> OffersToTurnDown(ClientWorld world, IReadOnlyList<int> stock, AiLevel level)
    {
        foreach (TradeAgreement agreement in Offers(world))
            if (agreement.Receiver == world.PlayerId && !Acceptable(agreement, stock, level))
                yield return agreement.Id;
    }

    private static IEnumerable<TradeAgreement> Offers(ClientWorld world)
    {
        int me = world.PlayerId;
        foreach (TradeAgreement agreement in world.Agreements)
            if (agreement.Open && agreement.Giver != me && (agreement.Receiver == me || agreement.Receiver == TradeRules.AnyPlayer && !world.AtWar(me, agreement.Giver)))
                yield return agreement;
    }

    private static bool Acceptable(TradeAgreement a, IReadOnlyList<int> stock, AiLevel level)
    {
        // Stock at Plenty or more of the offered good already, so taking more is refused even if
        // it is a gift.
        if (stock[(byte)a.Good] >= Plenty) return false;                 // no room for what they want to give
        if (!a.IsSwap) return true;                                      // a free gift is always taken
        // A swap's first three return deliveries when Batches is 0, else all of them, must be
        // spared; e.g. ReturnAmount 4 with Batches 0 reserves 12 of ReturnGood.
        int free = a.ReturnAmount * (a.Batches == 0 ? 3 : a.Batches);    // the return offer's first deliveries
        // Refuses when paying would leave less than Short, or when both sides are the same good,
        // which would gain nothing.
        if (stock[(byte)a.ReturnGood] - free < Short || a.ReturnGood == a.Good) return false;
        return level == AiLevel.Easy || TradeRules.Judge(a.ReturnGood, a.ReturnAmount, a.Good, a.Amount) != Fairness.Generous;
    }

    // A surplus good offered for a short one, unless enough own offers are open already.
    public static AiOffer? OfferToMake(ClientWorld world, IReadOnlyList<int> stock)
    {
        int me = world.PlayerId;
        List<TradeAgreement> open = world.Agreements.Where(a => a.Giver == me && a.Open).ToList();
        if (open.Count >= MaxOwnOffers) return null;
        Good? need = null;
        foreach (Good good in Traded)
            if (stock[(byte)good] < Short && open.All(a => a.ReturnGood != good)) { need = good; break; }
        Good? plenty = null;
        foreach (Good good in Traded)
            if (good != need && stock[(byte)good] > Plenty && (plenty is null || stock[(byte)good] > stock[(byte)plenty.Value]))
                plenty = good;
        // Nothing is offered unless both a short and a surplus good were found.
        if (need is not { } give || plenty is not { } get) return null;
        const int mine = 8;
        // Rounds up so the goods asked for are worth at least the 8 given; e.g. values 3 and 5
        // give (24 + 4) / 5 = 5.
        int theirs = (mine * TradeRules.Value(give) + TradeRules.Value(get) - 1) / TradeRules.Value(get);
        // Caps the ask at 8 and scales the own amount down by the same value ratio, never below 1,
        // so the offer stays near even.
        if (theirs > 8) { theirs = 8; var m = Math.Max(1, theirs * TradeRules.Value(get) / TradeRules.Value(give)); return new AiOffer(get, theirs, give, m); }
        return new AiOffer(get, theirs, give, mine);
    }

    // Own open swaps for a good that is no longer short.
    public static IEnumerable<int> OffersToWithdraw(ClientWorld world, IReadOnlyList<int> stock)
    {
        foreach (TradeAgreement agreement in world.Agreements)
            if (agreement.Giver == world.PlayerId && agreement.Open && agreement.IsSwap && stock[(byte)agreement.ReturnGood] >= 2 * Short)
                yield return agreement.Id;
    }

    // A good to supply to each ally that is short of it, unless a supply of it is there already.
    public static IEnumerable<(int Ally, Good Good)> AllySupply(ClientWorld world, IReadOnlyList<int> stock)
    {
        int me = world.PlayerId;
        for (int ally = 0; ally < world.PlayerCount; ally++)
            if (ally != me && world.Allied(me, ally) && world.StatusOf(ally) != PlayerStatus.Defeated)
            {
                int[] theirs = StockOf(world, ally);
                foreach (Good good in Traded)
                    if (theirs[(byte)good] < Short && stock[(byte)good] > Plenty
                        && !world.Agreements.Any(a => a.Giver == me && a.Receiver == ally && a.Good == good))
                    { yield return (ally, good); break; }
            }
    }

    // Ending a supply: standing supplies to a player no longer allied or no longer short.
    public static IEnumerable<int> SuppliesToEnd(ClientWorld world)
    {
        int me = world.PlayerId;
        foreach (TradeAgreement agreement in world.Agreements)
            if (agreement.Giver == me && !agreement.Open && !agreement.IsSwap && agreement.Batches == 0
                && agreement.Receiver != TradeRules.AnyPlayer
                && (!world.Allied(me, agreement.Receiver) || StockOf(world, agreement.Receiver)[(byte)agreement.Good] >= Plenty))
                yield return agreement.Id;
    }

    public static int[] StockOf(ClientWorld world, int player)
    {
        // Sized to cover every good index; only known, not remembered, storage buildings and piles
        // count.
        int[] stock = new int[Goods.Count];
        foreach (ClientBuilding b in world.Buildings.Values)
            if (b.Player == player && !b.Remembered && b.Type is BuildingType.Storage or BuildingType.Pile)
                for (int g = 0; g < stock.Length; g++) stock[g] += b.Inputs[g];
        return stock;
    }

    // Settlers a player can put up: every soldier, on the field or in barracks.
    public static int Strength(ClientWorld world, int player, System.Func<ClientBuilding, int> defenders)
    {
        int strength = 0;
        foreach (ClientSettler s in world.Settlers.Values)
            if (s.Player == player && MilitaryRules.IsSoldier(s.Kind) && (s.Home < 0 || player == world.PlayerId))
                strength++;
        if (player != world.PlayerId)
            foreach (ClientBuilding b in world.Buildings.Values)
                if (b.Player == player && !b.IsSite && MilitaryRules.IsMilitary(b.Type))
                    strength += defenders(b);
        return strength;
    }

    // A side made up of a player and its allies, since allies reinforce and share defeat.
    public static int SideStrength(ClientWorld world, int player, System.Func<ClientBuilding, int> defenders)
    {
        int strength = 0;
        for (int p = 0; p < world.PlayerCount; p++)
            if (p == player || world.Allied(p, player) && world.StatusOf(p) == PlayerStatus.Playing)
                strength += Strength(world, p, p == world.PlayerId ? _ => 0 : defenders);
        return strength;
    }

    // Whether this player would accept `from`'s diplomatic proposal.
    public static bool Accepts(ClientWorld world, int from, Relation relation, AiLevel level, int mine, int theirs)
    {
        int me = world.PlayerId;
        // Peace is refused until every other war between the two sides also has a pending peace
        // proposal.
        if (relation == Relation.Peace && !SidesMakePeace(world, from)) return false;
        if (relation == Relation.Peace)
            return level switch
            {
                AiLevel.Easy => true,
                _ when LastRival(world, from) => mine < theirs && !FightsOn(world, from), // not bare strength
                AiLevel.Normal => mine < 2 * Math.Max(1, theirs),
                _ => 2 * mine < 3 * Math.Max(1, theirs),
            };
        if (level == AiLevel.Easy) return true;
        // Non-peace proposals are only taken from a player at neutral relation.
        if (world.RelationOf(me, from) != Relation.Peace) return false;
        if (level == AiLevel.Normal) return true;
        // Harder levels ally only with someone fighting a shared active enemy.
        for (int p = 0; p < world.PlayerCount; p++)
            if (p != me && p != from && world.StatusOf(p) == PlayerStatus.Playing && world.AtWar(me, p) && world.AtWar(from, p))
                return true;
        return false;
    }

    // An AI makes peace only when every other war between the two sides has a peace proposal pending.
    public static bool SidesMakePeace(ClientWorld world, int from)
    {
        foreach (int ours in Side(world, world.PlayerId))
            foreach (int theirs in Side(world, from))
                if (ours != world.PlayerId || theirs != from)
                    if (world.AtWar(ours, theirs) && !world.Proposals.Any(p => p.Relation == Relation.Peace && (p.From == ours && p.To == theirs || p.From == theirs && p.To == ours)))
                        return false;
        return true;
    }

    private static IEnumerable<int> Side(ClientWorld world, int player)
    {
        for (int p = 0; p < world.PlayerCount; p++)
            if (p == player || world.Allied(p, player) && world.StatusOf(p) == PlayerStatus.Playing)
                yield return p;
    }

    // Ends a war once their strength so far outweighs `mine` that conquest looks unlikely.
    public static bool WantsPeace(int mine, int theirs, int military, int peakMilitary)
        => theirs >= 2 * Math.Max(1, mine) || military * 2 <= peakMilitary;

    // An AI declares war on a known rival it clearly outnumbers.
    public static bool WantsWar(AiLevel level, int mine, int theirs, bool known)
        => known && level switch
        {
            AiLevel.Easy => false,
            AiLevel.Normal => mine >= 3 * Math.Max(1, theirs),
            _ => 2 * mine >= 3 * Math.Max(1, theirs),
        };

    // Against the last rival, a finished guildhall wharf of its own keeps this player fighting.
    public static bool FightsOn(ClientWorld world, int other)
        => LastRival(world, other)
            && world.Buildings.Values.Any(b => b.Player == world.PlayerId && b.Type == BuildingType.Dock && !b.IsSite);

    private static bool LastRival(ClientWorld world, int other)
    {
        if (world.Match.Mode != GameMode.Conquest) return false;
        int me = world.PlayerId;
        for (int p = 0; p < world.PlayerCount; p++)
            if (p != me && p != other && world.StatusOf(p) == PlayerStatus.Playing && world.RelationOf(me, p) != Relation.Alliance)
                return false;
        return true;
    }
}
