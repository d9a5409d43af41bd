/*
 * Checks that each command helper on GameClient sends a command that reaches the world with the
 * same fields the sim's PlayerCommand factories would build, and that the outcome the world
 * applied comes back through CommandResolved. A GameServer that writes a replay into a
 * MemoryStream serves two loopback clients. Bob sends each table row in turn, with one tick per
 * row, and the expected command is kept as text. At the end the recording is read back and
 * compared with those texts in order. The outcomes Bob was told are compared, sequence by
 * sequence, with the results the server world reported.
 */
using Settlings.Client.Core;
using Settlings.Protocol;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;
using Settlings.Sim.Replays;
using Settlings.Transport;

namespace Settlings.Tests.ClientCore;

public class GameClientCommandTests
{
    /// <summary>
    /// Renders every carried field as one string so lists of commands compare by value; SettlerIds
    /// is joined because an array would otherwise print as its type name.
    /// </summary>
    static string Show(PlayerCommand c) => $"{c.Player} {c.Sequence} {c.Kind} {c.Tile} {c.BuildingType} {c.Count} [{string.Join(",", c.SettlerIds)}]";

    [Fact]
    public void EveryCommandReachesTheWorldIntactAndItsOutcomeComesBack()
    {
        // Two seats are generated so both Ann and Bob get a player.
        var scenario = Scenarios.Generate(new ScenarioSpec(96, 96, 2, 7));
        var recording = new MemoryStream();
        // With ownsStream false the MemoryStream stays with the test, which rewinds it and reads
        // the replay after the last tick.
        var recorder = new ReplayRecorder(recording, scenario.Spec, scenario.World, ownsStream: false);
        var loopback = new LoopbackServer();
        var server = new GameServer(scenario, loopback, recorder: recorder);
        var applied = new Dictionary<uint, CommandOutcome>();
        // Each tick records the world's command results by sequence, and a later result for the
        // same sequence replaces an earlier one; this is what the client's outcomes must match.
        void Tick() { server.Tick(); foreach (var r in server.World.CommandResults) applied[r.Sequence] = r.Outcome; }
        using var ann = new GameClient(loopback.Connect(), "Ann");
        using var bob = new GameClient(loopback.Connect(), "Bob");
        // Three polled ticks let both clients finish joining, so Bob's World and PlayerId are set
        // before they are read.
        GameClientTests.Run(Tick, 3, ann, bob);
        var p = bob.World!.PlayerId;
        var resolved = new Dictionary<uint, CommandOutcome>();
        // Subscribed only after joining, so exactly the table's commands should resolve, which is
        // checked against the table length.
        bob.CommandResolved += (command, outcome) => resolved[command.Sequence] = outcome;

        // The commands need not succeed: only their carried fields and whatever outcome the world
        // gives are compared.
        HexCoord t = new(21, 22), u = new(23, 24);
        int[] ids = [3, 4];
        // Each row pairs a client call, which returns the CommandMessage it sent, with a factory
        // that builds the expected PlayerCommand from that message's sequence; rows without a
        // factory build the record by hand, e.g. StartExpedition carries u as Ids [23, 24] and
        // BuildBoat carries the boat kind in Count.
        var table = new (Func<GameClient, CommandMessage> Send, Func<uint, PlayerCommand> Expected)[]
        {
            (c => c.PlaceBuilding(BuildingType.Sawmill, t, 2), s => PlayerCommand.PlaceBuilding(p, s, BuildingType.Sawmill, t, 2)),
            (c => c.SpawnCarriers(t, 5), s => PlayerCommand.SpawnCarriers(p, s, t, 5)),
            (c => c.Demolish(t), s => PlayerCommand.Demolish(p, s, t)),
            (c => c.Survey(t), s => PlayerCommand.Survey(p, s, t)),
            (c => c.SetPriority(t, true), s => PlayerCommand.SetPriority(p, s, t, true)),
            (c => c.MoveSoldiers(ids, t), s => PlayerCommand.MoveSoldiers(p, s, ids, t)),
            (c => c.AttackBuilding(ids, t), s => PlayerCommand.AttackBuilding(p, s, ids, t)),
            (c => c.SetGarrison(t, 2, 3), s => PlayerCommand.SetGarrison(p, s, t, 2, 3)),
            (c => c.SetRecruitRank(t, 2), s => PlayerCommand.SetRecruitRank(p, s, t, 2)),
            (c => c.SetWorkArea(t, u), s => PlayerCommand.SetWorkArea(p, s, t, u)),
            (c => c.CastSpell(7, Spell.Mirage, t), s => PlayerCommand.CastSpell(p, s, 7, Spell.Mirage, t)),
            (c => c.SendScout(t, true), s => PlayerCommand.SendScout(p, s, t, true)),
            (c => c.MakePioneers(t, 3), s => PlayerCommand.MakePioneers(p, s, t, 3)),
            (c => c.DismissPioneers(ids), s => PlayerCommand.DismissPioneers(p, s, ids)),
            (c => c.ProposeDiplomacy(5, Relation.Alliance), s => PlayerCommand.ProposeDiplomacy(p, s, 5, Relation.Alliance)),
            (c => c.AnswerDiplomacy(5, true), s => PlayerCommand.AnswerDiplomacy(p, s, 5, true)),
            (c => c.DeclareWar(5), s => PlayerCommand.DeclareWar(p, s, 5)),
            (c => c.PostOffer(5, Good.Plank, 6, 2, 3, 4), s => PlayerCommand.PostOffer(p, s, 5, Good.Plank, 6, 2, 3, 4)),
            (c => c.CancelAgreement(9), s => PlayerCommand.CancelAgreement(p, s, 9)),
            (c => c.OfferSwap(5, Good.Plank, 6, Good.Stone, 7, 2, 3, 4), s => PlayerCommand.OfferSwap(p, s, 5, Good.Plank, 6, Good.Stone, 7, 2, 3, 4)),
            (c => c.AcceptOffer(9), s => PlayerCommand.AcceptOffer(p, s, 9)),
            (c => c.SetGuards(t, 3), s => PlayerCommand.SetGuards(p, s, t, 3)),
            (c => c.ExpandPost(t, BuildingType.LargeTower), s => PlayerCommand.ExpandPost(p, s, t, BuildingType.LargeTower)),
            (c => c.SetActive(t, true), s => PlayerCommand.SetActive(p, s, t, true)),
            (c => c.QueueOrder(BuildingType.Toolsmith, Good.Saw), s => PlayerCommand.QueueOrder(p, s, BuildingType.Toolsmith, Good.Saw)),
            (c => c.CancelOrder(BuildingType.Toolsmith, 1), s => PlayerCommand.CancelOrder(p, s, BuildingType.Toolsmith, 1)),
            (c => c.SetOrderMode(BuildingType.Toolsmith, true), s => PlayerCommand.SetOrderMode(p, s, BuildingType.Toolsmith, true)),
            // No Sim factory for the boat orders: the layout World reads them in.
            (c => c.StartExpedition(t, u), s => new(p, s, CommandKind.StartExpedition, t, Ids: [u.X, u.Y])),
            (c => c.LoadFerry(7), s => new(p, s, CommandKind.LoadFerry, default, Ids: [7])),
            (c => c.UnloadFerry(7), s => new(p, s, CommandKind.UnloadFerry, default, Ids: [7])),
            (c => c.AttackUnit(ids, 7), s => new(p, s, CommandKind.AttackUnit, default, Count: 7, Ids: ids)),
            (c => c.Patrol(ids, t), s => new(p, s, CommandKind.Patrol, t, Ids: ids)),
            (c => c.BuildBoat(t, SettlerKind.Ferry), s => new(p, s, CommandKind.BuildBoat, t, Count: (int)SettlerKind.Ferry)),
        };
        // Expected commands are listed in send order, which is also the order they are recorded
        // in.
        var expected = new List<string>();
        foreach (var (send, expect) in table)
        {
            // send runs first and assigns the sequence, which expect then uses, so both sides
            // carry the same number.
            expected.Add(Show(expect(send(bob).Sequence)));
            // One tick per command keeps each in its own tick, in table order.
            GameClientTests.Run(Tick, 1, ann, bob);
        }
        // Two more ticks let the last command's result reach Bob.
        GameClientTests.Run(Tick, 2, ann, bob);

        // The recorder has written to the end of the stream, so it must be rewound before reading.
        recording.Position = 0;
        // Recorded commands are grouped by key; ordering the keys and flattening gives one
        // sequence to compare with the send order.
        var recorded = Replay.Read(recording).Commands.OrderBy(c => c.Key).SelectMany(c => c.Value).Select(Show);
        Assert.Equal(expected, recorded);
        // Every sent command resolved, and under a distinct sequence.
        Assert.Equal(table.Length, resolved.Count);
        // The dictionaries compare by content, so each outcome Bob saw equals the world's outcome
        // for that sequence.
        Assert.Equal(applied, resolved);
        Assert.Equal(0, bob.Commands.PendingCount);
    }
}
