/*
 * Drives every player command kind through the simulation on a generated two-player match. Each
 * kind runs first in a form the rules accept, then in a form they refuse with a specific outcome.
 * Per kind, the test picks a scenario spec and sets up the buildings, units or earlier commands
 * that the kind acts on. It then builds two command factories keyed by sequence number. Game.Run
 * issues each one as the single command of a tick and returns its outcome. The refused command
 * runs second, on the state the accepted one left behind.
 */
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;
using static Settlings.Sim.PlayerCommand;

namespace Settlings.Tests.Sim;

public class CommandTests
{
    /// <summary>Every command kind, once as the rules take it and once as they refuse it, on a generated match.</summary>
    [Theory]
    [InlineData(CommandKind.PlaceBuilding, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.SpawnCarriers, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.Demolish, CommandOutcome.NoBuilding)]
    [InlineData(CommandKind.SetPriority, CommandOutcome.NoBuilding)]
    [InlineData(CommandKind.Survey, CommandOutcome.OutOfBounds)]
    [InlineData(CommandKind.SetActive, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.QueueOrder, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.CancelOrder, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.SetOrderMode, CommandOutcome.NotAllowed)]
    [InlineData(CommandKind.SetRecruitRank, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.MoveSoldiers, CommandOutcome.NotAllowed)]
    [InlineData(CommandKind.AttackBuilding, CommandOutcome.NoBuilding)]
    [InlineData(CommandKind.CastSpell, CommandOutcome.NotAllowed)]
    [InlineData(CommandKind.SendScout, CommandOutcome.NotReady)]
    [InlineData(CommandKind.ProposeDiplomacy, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.AnswerDiplomacy, CommandOutcome.NoProposal)]
    [InlineData(CommandKind.DeclareWar, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.PostOffer, CommandOutcome.NotAtWar)]
    [InlineData(CommandKind.CancelAgreement, CommandOutcome.NoAgreement)]
    [InlineData(CommandKind.AcceptOffer, CommandOutcome.NoAgreement)]
    [InlineData(CommandKind.ExpandPost, CommandOutcome.NotAllowed)]
    [InlineData(CommandKind.SetGuards, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.MakePioneers, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.DismissPioneers, CommandOutcome.NotAllowed)]
    [InlineData(CommandKind.SetWorkArea, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.SetGarrison, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.BuildBoat, CommandOutcome.InvalidCount)]
    [InlineData(CommandKind.LoadFerry, CommandOutcome.NotReady)]
    [InlineData(CommandKind.UnloadFerry, CommandOutcome.NotAllowed)]
    [InlineData(CommandKind.StartExpedition, CommandOutcome.NotAllowed)]
    [InlineData(CommandKind.AttackUnit, CommandOutcome.NotAllowed)]
    [InlineData(CommandKind.Patrol, CommandOutcome.OutOfBounds)]
    public void AcceptedThenRefused(CommandKind kind, CommandOutcome refusal)
    {
        // Carrier spawning gets a sandbox match. War and accepting offers get Game.Allied, which
        // puts both players on team 0. Boats and expeditions get a continent map.
        var game = new Game(kind switch
        {
            CommandKind.SpawnCarriers => Game.Spec with { Sandbox = true },
            CommandKind.DeclareWar or CommandKind.AcceptOffer => Game.Allied,
            CommandKind.BuildBoat or CommandKind.StartExpedition => Game.Spec with { Map = MapKind.Continent },
            _ => Game.Spec,
        });
        var world = game.World;
        var start = game.Start;
        // Both factories take the sequence number that Game.Run hands out from its counter. Setup
        // commands issued through Run also use up numbers, so the cases never track sequence
        // numbers themselves.
        Func<uint, PlayerCommand> accepted, refused;
        switch (kind)
        {
            case CommandKind.PlaceBuilding:
            {
                // SiteFor finds the tile on a fresh copy of the match, so this world has nothing
                // there yet and the accepted placement is the first one.
                var site = game.SiteFor(BuildingType.Woodcutter);
                accepted = q => PlaceBuilding(0, q, BuildingType.Woodcutter, site);
                // Only the turn argument differs, and a turn of 6 comes back InvalidCount.
                refused = q => PlaceBuilding(0, q, BuildingType.Woodcutter, site, turn: 6);
                break;
            }
            case CommandKind.SpawnCarriers:
                // Three carriers go on the first passable tile two rings out. A count of zero is
                // the refused form.
                accepted = q => SpawnCarriers(0, q, game.Around(2).First(world.Map.IsPassable), 3);
                refused = q => SpawnCarriers(0, q, start, 0);
                break;
            case CommandKind.Demolish or CommandKind.SetPriority or CommandKind.SetActive:
            {
                var site = game.SiteFor(BuildingType.Woodcutter);
                // The woodcutter is placed by a command first, so these three kinds have a
                // building of player 0's to act on.
                game.Run(q => PlaceBuilding(0, q, BuildingType.Woodcutter, site));
                accepted = kind switch
                {
                    CommandKind.Demolish => q => Demolish(0, q, site),
                    CommandKind.SetPriority => q => SetPriority(0, q, site, true),
                    _ => q => SetActive(0, q, site, false),
                };
                // Demolish at the other player's start tile and SetPriority at player 0's own
                // start both expect NoBuilding. SetActive is built by hand with a Count of 2 and
                // expects InvalidCount.
                refused = kind switch
                {
                    CommandKind.Demolish => q => Demolish(0, q, game.Scenario.StartTiles[1]),
                    CommandKind.SetPriority => q => SetPriority(0, q, start, true),
                    _ => q => new PlayerCommand(0, q, CommandKind.SetActive, site, Count: 2),
                };
                break;
            }
            case CommandKind.Survey:
                // The survey is accepted on the first grass tile four or more rings out. A tile
                // well off the map gives OutOfBounds.
                accepted = q => Survey(0, q, game.Around(4).First(t => world.Map[t] == Terrain.Grass));
                refused = q => Survey(0, q, new HexCoord(-50, -50));
                break;
            case CommandKind.QueueOrder or CommandKind.CancelOrder or CommandKind.SetOrderMode:
            {
                // The tool is the first Toolsmith output that player 0's faction can make.
                var tool = ProductionRules.For(BuildingType.Toolsmith)!.Outputs.First(g => FactionRules.CanMake(g, world.FactionOf(0)));
                // CancelOrder needs one order queued beforehand. Cancelling index 0 works once and
                // is refused the second time, because the one order is gone. The other two kinds
                // are refused with a Log order and with order mode on a Woodcutter.
                if (kind == CommandKind.CancelOrder) game.Run(q => QueueOrder(0, q, BuildingType.Toolsmith, tool));
                accepted = kind switch
                {
                    CommandKind.QueueOrder => q => QueueOrder(0, q, BuildingType.Toolsmith, tool),
                    CommandKind.CancelOrder => q => CancelOrder(0, q, BuildingType.Toolsmith, 0),
                    _ => q => SetOrderMode(0, q, BuildingType.Toolsmith, true),
                };
                refused = kind switch
                {
                    CommandKind.QueueOrder => q => QueueOrder(0, q, BuildingType.Toolsmith, Good.Log),
                    CommandKind.CancelOrder => q => CancelOrder(0, q, BuildingType.Toolsmith, 0),
                    _ => q => SetOrderMode(0, q, BuildingType.Woodcutter, true),
                };
                break;
            }
            case CommandKind.SetRecruitRank:
            {
                // Finished places a finished barracks directly on the world rather than through a
                // command. Rank 2 is then accepted and rank 9 refused.
                var barracks = game.Finished(BuildingType.Barracks).Tile;
                accepted = q => SetRecruitRank(0, q, barracks, 2);
                refused = q => SetRecruitRank(0, q, barracks, 9);
                break;
            }
            case CommandKind.MoveSoldiers:
                // The first swordsman of player 0's is sent three steps along x from the start. An
                // empty list of soldiers gives NotAllowed.
                accepted = q => MoveSoldiers(0, q, game.Of(SettlerKind.Swordsman).Take(1).ToList(), start + new HexCoord(3, 0));
                refused = q => MoveSoldiers(0, q, [], start + new HexCoord(3, 0));
                break;
            case CommandKind.AttackBuilding:
                // Two swordsmen sent against the other player's start tile are accepted. Sent
                // against player 0's own start, they get NoBuilding.
                accepted = q => AttackBuilding(0, q, game.Of(SettlerKind.Swordsman).Take(2).ToList(), game.Scenario.StartTiles[1]);
                refused = q => AttackBuilding(0, q, game.Of(SettlerKind.Swordsman).Take(2).ToList(), start);
                break;
            case CommandKind.CastSpell:
            {
                // A priest is spawned and one tick is run. Then exactly the spell's cost in mana
                // is granted, so the cast can be paid for.
                var spell = SpellRules.Of(world.FactionOf(0)).First(SpellRules.IsCast);
                var priest = world.SpawnPriest(0, start + new HexCoord(2, 0));
                game.Steps(1);
                world.GrantMana(0, world.SpellCost(0, spell));
                accepted = q => CastSpell(0, q, priest, spell, start + new HexCoord(4, 0));
                // The refused form is a castable spell of another faction, cast by the same priest
                // on the same target, which gives NotAllowed.
                var foreign = SpellRules.All.First(other => SpellRules.IsCast(other) && SpellRules.FactionOf(other) != world.FactionOf(0));
                refused = q => CastSpell(0, q, priest, foreign, start + new HexCoord(4, 0));
                break;
            }
            case CommandKind.SendScout:
                // One scout at a time: the second is refused while the first is out.
                accepted = refused = q => SendScout(0, q, start + new HexCoord(10, 0));
                break;
            case CommandKind.ProposeDiplomacy:
                // Peace proposed to player 1 is accepted. Proposed to player 0 itself, it gives
                // InvalidCount.
                accepted = q => ProposeDiplomacy(0, q, 1, Relation.Peace);
                refused = q => ProposeDiplomacy(0, q, 0, Relation.Peace);
                break;
            case CommandKind.AnswerDiplomacy:
                // Player 1 proposes first, so player 0 has a proposal to answer. The second answer
                // finds none and gets NoProposal.
                game.Run(q => ProposeDiplomacy(1, q, 0, Relation.Peace));
                accepted = refused = q => AnswerDiplomacy(0, q, 1, true);
                break;
            case CommandKind.DeclareWar:
                // In the allied match, war on player 1 is accepted. War on oneself gives
                // InvalidCount.
                accepted = q => DeclareWar(0, q, 1);
                refused = q => DeclareWar(0, q, 0);
                break;
            case CommandKind.PostOffer:
                // Only the third argument differs: 255 is accepted, while 1 is refused with
                // NotAtWar in this match without allies.
                accepted = q => PostOffer(0, q, 255, Good.Plank, 2);
                refused = q => PostOffer(0, q, 1, Good.Plank, 2);
                break;
            case CommandKind.CancelAgreement or CommandKind.AcceptOffer:
                // Player 0 posts an offer first so that an agreement exists, and its id is read
                // from the first entry of Agreements. AcceptOffer is issued by player 1.
                game.Run(q => PostOffer(0, q, 255, Good.Plank, 2));
                var agreement = world.Agreements[0].Id;
                // Either is refused the second time: the offer is taken, or gone.
                accepted = refused = kind == CommandKind.AcceptOffer ? q => AcceptOffer(1, q, agreement) : q => CancelAgreement(0, q, agreement);
                break;
            case CommandKind.ExpandPost or CommandKind.SetGuards:
            {
                // Finished puts a trade post down directly. Stables added twice are refused as
                // NotAllowed. Two guards are accepted, and five give InvalidCount.
                var post = game.Finished(BuildingType.TradePost).Tile;
                // One expansion of a kind: the second is refused.
                accepted = kind == CommandKind.ExpandPost ? q => ExpandPost(0, q, post, BuildingType.Stables) : q => SetGuards(0, q, post, 2);
                refused = kind == CommandKind.ExpandPost ? accepted : q => SetGuards(0, q, post, 5);
                break;
            }
            case CommandKind.MakePioneers:
                // One pioneer made at the start is accepted. Zero gives InvalidCount.
                accepted = q => MakePioneers(0, q, start, 1);
                refused = q => MakePioneers(0, q, start, 0);
                break;
            case CommandKind.DismissPioneers:
            {
                game.Run(q => MakePioneers(0, q, start, 1));
                // Ticks run after the order until a pioneer exists, for at most 840 ticks.
                for (var i = 0; i < 840 && game.Of(SettlerKind.Pioneer).Length == 0; i++) game.Steps(1);
                var pioneers = game.Of(SettlerKind.Pioneer);
                accepted = q => DismissPioneers(0, q, pioneers);
                // Dismissing player 0's swordsmen as pioneers is the refused form, with
                // NotAllowed.
                refused = q => DismissPioneers(0, q, game.Of(SettlerKind.Swordsman));
                break;
            }
            case CommandKind.SetWorkArea:
            {
                // A work area three steps along x from a finished woodcutter is accepted. Thirty
                // steps away gives InvalidCount.
                var woodcutter = game.Finished(BuildingType.Woodcutter).Tile;
                accepted = q => SetWorkArea(0, q, woodcutter, woodcutter + new HexCoord(3, 0));
                refused = q => SetWorkArea(0, q, woodcutter, woodcutter + new HexCoord(30, 0));
                break;
            }
            case CommandKind.SetGarrison:
                // Garrison values of 1 and 1 at the start are accepted. Values of 0 and 0 give
                // InvalidCount.
                accepted = q => SetGarrison(0, q, start, 1, 1);
                refused = q => SetGarrison(0, q, start, 0, 0);
                break;
            case CommandKind.BuildBoat or CommandKind.StartExpedition:
            {
                // BuildBoat carries the boat kind in Count, cast from SettlerKind. StartExpedition
                // carries the water tile's X and Y in Ids.
                var dock = game.Finished(BuildingType.Dock).Tile;
                accepted = kind == CommandKind.BuildBoat
                    ? q => new PlayerCommand(0, q, CommandKind.BuildBoat, dock, Count: (int)SettlerKind.Ferry)
                    : q => new PlayerCommand(0, q, CommandKind.StartExpedition, dock, Ids: [game.Water.X, game.Water.Y]);
                // A dock builds only boats, and runs one expedition at a time.
                refused = kind == CommandKind.BuildBoat
                    ? q => new PlayerCommand(0, q, CommandKind.BuildBoat, dock, Count: (int)SettlerKind.Carrier)
                    : accepted;
                break;
            }
            case CommandKind.LoadFerry or CommandKind.UnloadFerry:
            {
                // A ferry is put on the water, and a swordsman on a passable tile within two steps
                // of that water. One tick is run before any ferry command.
                var ferry = world.SpawnBoat(0, SettlerKind.Ferry, game.Water);
                var shore = game.Around(1).First(t => world.Map.IsPassable(t) && HexCoord.Distance(t, game.Water) <= 2);
                world.SpawnSoldier(0, SettlerKind.Swordsman, 1, shore);
                game.Steps(1);
                // For UnloadFerry, the ferry is loaded by command first, so there is someone
                // aboard to unload.
                if (kind == CommandKind.UnloadFerry) game.Run(q => new PlayerCommand(0, q, CommandKind.LoadFerry, default, Ids: [ferry]));
                // Loading twice finds nobody left ashore; unloading twice, nobody aboard.
                accepted = refused = q => new PlayerCommand(0, q, kind, default, Ids: [ferry]);
                break;
            }
            case CommandKind.AttackUnit or CommandKind.Patrol:
            {
                // The setup is a warship of player 0's on the water, a swordsman of player 1's on
                // the first passable tile near the start, and a sailable tile three or more rings
                // out.
                var warship = world.SpawnBoat(0, SettlerKind.Warship, game.Water);
                var foe = world.SpawnSoldier(1, SettlerKind.Swordsman, 1, game.Around(1).First(world.Map.IsPassable));
                var far = game.Around(3).First(t => WalkTiming.Sailable(world.Map[t]) && t != game.Water);
                // AttackUnit names the target's id in Count and the attacking boats in Ids.
                accepted = kind == CommandKind.AttackUnit
                    ? q => new PlayerCommand(0, q, CommandKind.AttackUnit, default, Count: foe, Ids: [warship])
                    : q => new PlayerCommand(0, q, CommandKind.Patrol, far, Ids: [warship]);
                // The refused forms are the foe listed as its own attacker, though it is player
                // 1's swordsman and not a boat of player 0's, and a patrol to a tile off the map.
                refused = kind == CommandKind.AttackUnit
                    ? q => new PlayerCommand(0, q, CommandKind.AttackUnit, default, Count: foe, Ids: [foe])
                    : q => new PlayerCommand(0, q, CommandKind.Patrol, new HexCoord(-50, -50), Ids: [warship]);
                break;
            }
            default:
                // A kind in the data without a case here fails the test at once.
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
        // The refused command runs second on purpose. The cases that repeat one command rely on
        // the state that the accepted one leaves.
        Assert.Equal(CommandOutcome.Accepted, game.Run(accepted));
        Assert.Equal(refusal, game.Run(refused));
    }
}
