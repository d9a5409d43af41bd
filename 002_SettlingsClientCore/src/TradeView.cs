using Settlings.Shared.Game;
using Settlings.Protocol;

namespace Settlings.Client.Core;

// What one line of the trade panel offers, in a button's own words.
public readonly record struct TradeRow(int Id, string Text, IReadOnlyList<(string Label, TradeAction Action)> Actions)
{
    /// <summary>
    /// Equality compares the actions element by element, since two arrays with the same buttons are
    /// different objects; the hash leaves the actions out, which stays consistent with this
    /// equality.
    /// </summary>
    public bool Equals(TradeRow other)
        => Id == other.Id && Text == other.Text && Actions.SequenceEqual(other.Actions);

    public override int GetHashCode() => HashCode.Combine(Id, Text);
}

// What one expansion line of the post panel offers, with whether there is something to build.
public readonly record struct ExpansionRow(BuildingType Type, string Text, bool CanBuild);

// What the trade panel shows: the player's own running agreements, and the open offers
// made to the player, to anyone, or by the player.
public static class TradeView
{
    // The running agreements the player gives or receives, each of which may be cancelled.
    public static IReadOnlyList<TradeRow> Rows(ClientWorld world)
    {
        if (world.IsSpectator)
            return Array.Empty<TradeRow>();

        List<TradeRow> rows = new();
        // Open offers are left to the board; only accepted agreements the player gives or receives
        // are listed here.
        rows.AddRange(world.Agreements.Where(a => !a.Open && (a.Giver == world.PlayerId || a.Receiver == world.PlayerId))
            .Select(a => new TradeRow(a.Id, Describe(a, world.PlayerId, world.Tick), new[] { ("Cancel", TradeAction.Cancel) })));
        return rows;
    }

    // The open offers: those made to the player, those to anyone from players the player is
    // not at war with, and the player's own.
    public static IReadOnlyList<TradeRow> Board(ClientWorld world)
    {
        if (world.IsSpectator)
            return Array.Empty<TradeRow>();

        int me = world.PlayerId;
        var open = world.Agreements.Where(a => a.Open).ToList();
        List<TradeRow> rows = new();
        // Rows are ordered: offers to the player, then offers to anyone, then the player's own.
        rows.AddRange(open.Where(a => a.Receiver == me)
            .Select(a => new TradeRow(a.Id, Describe(a, me, world.Tick), new[] { ("Accept", TradeAction.Accept), ("Turn down", TradeAction.TurnDown) })));
        // Receiver 255 marks an offer to anyone; offers from a player at war with this one are
        // hidden, as are the player's own, which are listed below.
        rows.AddRange(open.Where(a => a.Receiver == TradeRules.AnyPlayer && a.Giver != me && !world.AtWar(me, a.Giver))
            .Select(a => new TradeRow(a.Id, Describe(a, me, world.Tick), new[] { ("Accept", TradeAction.Accept) })));
        rows.AddRange(open.Where(a => a.Giver == me)
            .Select(a => new TradeRow(a.Id, Describe(a, me, world.Tick), new[] { ("Withdraw", TradeAction.Withdraw) })));
        return rows;
    }

    public static string Describe(TradeAgreement a, int me, int tick)
    {
        bool mine = a.Giver == me;
        // An offer to anyone reads "anyone" rather than "player 255".
        string other = a.Receiver == TradeRules.AnyPlayer ? "anyone" : $"player {a.Receiver}";
        string line = a.Open
            ? (mine ? $"Offered to {other}: {a.Amount} {a.Good}" : $"Player {a.Giver} offers {(a.Receiver == me ? "you" : "anyone")}: {a.Amount} {a.Good}")
            : (mine ? $"To player {a.Receiver}: {a.Amount} {a.Good}" : $"From player {a.Giver}: {a.Amount} {a.Good}");

        if (a.IsSwap)
            line += $" for {a.ReturnAmount} {a.ReturnGood}";

        // Zero batches means the agreement runs until cancelled; one batch adds nothing; more than
        // one shows the count, or progress once accepted.
        if (a.Batches == 0)
        {
            line += " at a time, until cancelled";
            if (!a.Open)
                line += $"; {a.Sent} sent";
            // The keep-above limit applies to the giver's stockpile, so the wording turns on whose
            // agreement it is.
            if (a.KeepAbove > 0)
                line += mine ? $"; while you keep over {a.KeepAbove}" : $"; while they keep over {a.KeepAbove}";
        }
        else if (a.Batches > 1)
        {
            line += a.Open ? $", {a.Batches} times" : $", {a.Sent} of {a.Batches} sent";
        }

        // The pacing in seconds; the server counts in ticks.
        if (a.IntervalTicks > 0)
            line += $"; every {Seconds(a.IntervalTicks)} s at most";

        if (a.Missed > 0)
            line += $"; {a.Missed} missed";

        // The wait until the next batch, in seconds, once a batch has been sent.
        if (!a.Open && a.NextTick > tick && a.Sent > 0)
            line += $"; next in {Seconds(a.NextTick - tick)} s";

        // Fairness is judged from the viewer's side: as giver, the given good is weighed against
        // the return; as receiver, the two swap places.
        return a.IsSwap ? $"{line} ({Hint(mine
            ? TradeRules.Judge(a.Good, a.Amount, a.ReturnGood, a.ReturnAmount)
            : TradeRules.Judge(a.ReturnGood, a.ReturnAmount, a.Good, a.Amount))})" : line;
    }

    public static string Hint(Fairness fairness) => fairness switch
    {
        Fairness.Generous => "you give more by value",
        Fairness.Steep => "you get more by value",
        _ => "fair by value",
    };

    // The players a gift or an offer may go to: any standing player the player is not at war with.
    public static IReadOnlyList<int> Partners(ClientWorld world)
    {
        List<int> partners = new();
        if (world.IsSpectator)
            return partners;
        for (int p = 0; p < world.PlayerCount; p++)
            if (p != world.PlayerId && !world.AtWar(world.PlayerId, p) && world.StatusOf(p) != PlayerStatus.Defeated)
                partners.Add(p);
        return partners;
    }

    // Posts an offer to a player or to anyone: just once, five batches, standing until
    // cancelled with a stockpile to keep topped up, or returned for another good when a
    // return amount is set.
    public static void Offer(GameClient client, int receiver, Good good, int amount, GiftRepeat repeat, int keepAbove = 0, int intervalSeconds = 0, Good returnGood = default, int returnAmount = 0)
    {
        // Once gives 1 batch, FiveTimes 5, and anything else 0, which stands until cancelled.
        int batches = repeat == GiftRepeat.Once ? 1 : repeat == GiftRepeat.FiveTimes ? 5 : 0;
        // A stockpile floor only applies to standing offers; it is dropped for the others.
        int keep = repeat == GiftRepeat.Standing ? keepAbove : 0;
        // A positive return amount makes the offer a swap; otherwise returnGood is ignored.
        if (returnAmount > 0)
            client.OfferSwap(receiver, good, amount, returnGood, returnAmount, batches, keep, intervalSeconds);
        else
            client.PostOffer(receiver, good, amount, batches, keep, intervalSeconds);
    }

    // Accepts the offer the button names; every other action cancels the agreement.
    public static void Do(GameClient client, int agreement, TradeAction action)
    {
        if (action == TradeAction.Accept)
            client.AcceptOffer(agreement);
        else
            client.CancelAgreement(agreement);
    }

    // The post's two expansions, the storehouse and the stables: built, being built, or what
    // building one costs and whether the player may start it.
    public static IReadOnlyList<ExpansionRow> Expansions(ClientWorld world, ClientBuilding post)
    {
        // Traders counted are those whose home is this post, against the cap of 3 shown on the
        // Stables line.
        int traders = world.Settlers.Values.Count(s => s.Home == post.Id && s.Kind == SettlerKind.Trader);
        return new[]
        {
            Row(BuildingType.Storehouse, $"keeps up to {TradeRules.StorehouseCapacity} goods ready for its caravans"),
            Row(BuildingType.Stables, $"{traders} of {TradeRules.StablesTraders} traders"),
        };

        ExpansionRow Row(BuildingType type, string built)
        {
            string label = type == BuildingType.Storehouse ? "Storehouse" : "Stables";
            // A built expansion is a flag bit on the post; a built row never offers building.
            if ((post.Expansions & BuildingRules.ExpansionFlag(type)) != 0)
                return new ExpansionRow(type, label + ": " + built, false);
            // A site is matched by type, tile and owner, so it counts only when it stands on the
            // post's own tile.
            var site = world.Buildings.Values.FirstOrDefault(b => b.Type == type && b.Tile == post.Tile && b.Player == post.Player);
            if (site != null)
                return new ExpansionRow(type, $"{label}: being built, {site.Progress} of {site.Cost.Total}", false);
            BuildingCost cost = FactionRules.Cost(type, world.FactionOf(post.Player));
            // Building is offered only for the player's own finished post that is not being
            // demolished.
            return new ExpansionRow(type, label + ": not built (" + Materials(cost) + ")",
                !post.IsSite && !post.Demolishing && post.Player == world.PlayerId);
        }
    }

    private static string Materials(BuildingCost cost) => string.Join(", ", BuildingRules.Materials.Where(g => cost.Of(g) > 0).Select(g => $"{cost.Of(g)} {g}"));

    // The post's guard line: the guards each caravan should carry, the swordsmen and archers
    // based there, and whether more are still awaited.
    public static string Guards(ClientWorld world, ClientBuilding post)
    {
        int swords = 0, archers = 0;
        foreach (ClientSettler s in world.Settlers.Values)
        {
            if (s.Home != post.Id)
                continue;
            if (s.Kind == SettlerKind.CaravanSwordsman)
                swords++;
            else if (s.Kind == SettlerKind.CaravanArcher)
                archers++;
        }
        string line = $"Guards per caravan: {post.GuardsWanted}";
        if (swords + archers > 0)
            line += $" ({swords} swordsmen, {archers} archers)";
        // Guards counted are swordsmen and archers homed here; fewer than wanted means more are
        // awaited.
        if (swords + archers < post.GuardsWanted)
            line += "; waiting for swords or bows";
        return line;
    }

    // Sets how many guards each of this post's caravans carries, from none to three.
    public static void SetGuards(GameClient client, ClientBuilding post, int guards)
        => client.SetGuards(post.Tile, Math.Clamp(guards, 0, TradeRules.MaxGuards));

    // Asks for the expansion to be built at the post.
    public static void Expand(GameClient client, ClientBuilding post, BuildingType expansion)
        => client.ExpandPost(post.Tile, expansion);

    // Ticks rounded up to whole seconds, at fourteen ticks a second.
    private static int Seconds(int ticks) => (Math.Max(0, ticks) + 13) / 14;
}
