/*
 * Turns simulation events into wire frames and builds the snapshot forms used when a viewer
 * catches up. WriteEvent is the per-event entry point: some kinds are encoded straight from the
 * event's fields, while others read current state from World and resend it whole, such as a
 * building, a workshop's orders, mana, diplomacy, agreements, player status or a territory sector.
 * Placement, snapshot and stock frames for buildings share FillInputs, GarrisonOf and BoatsOf, so
 * these fields are packed the same way in all three. Nothing is cached, so each call writes
 * whatever World holds at the moment of the call.
 */
using System.Collections.Immutable;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;

namespace Settlings.Server;

// Sim events → wire frames, and snapshot assembly for the wire catch-up.
public static class FrameEncoder
{
    /// <summary>
    /// Building frames carry the building as World holds it when this runs, looked up by e.Entity,
    /// not values stored in the event, so the call must happen while that building is still in
    /// world.Buildings.
    /// </summary>
    public static void WriteEvent(ProtocolWriter w, World world, in WorldEvent e)
    {
        switch (e.Kind)
        {
            case WorldEventKind.BuildingPlaced:
                // placed: true selects the BuildingPlaced frame, which has the same fields as the
                // catch-up BuildingSnapshot from WriteBuildingSnapshot.
                WriteBuilding(w, world.Buildings[e.Entity], placed: true);
                break;
            case WorldEventKind.BuildingChanged:
                // The stock frame leaves out player, type, faction, tile and turn, which the
                // client already has from the placement frame.
                WriteBuildingStock(w, world.Buildings[e.Entity]);
                break;
            case WorldEventKind.BuildingRemoved:
                TickFrameWriter.ForgetBuilding(w, e.Entity);
                break;
            case WorldEventKind.SettlerAssigned:
                TickFrameWriter.SettlerAssigned(w, e.Entity, e.SettlerKind, e.Home, e.Rank);
                break;
            case WorldEventKind.SettlerSpawned:
                TickFrameWriter.SettlerSpawned(
                    w,
                    e.Entity,
                    e.Player,
                    e.SettlerKind,
                    e.Home,
                    e.Tile,
                    e.Rank
                );
                break;
            case WorldEventKind.Walk:
                // The path is taken from World through EventPath, not from the event's own fields.
                TickFrameWriter.Walk(w, e.Entity, e.Task, e.Tile, world.EventPath(e), e.Pace);
                break;
            case WorldEventKind.Work:
                TickFrameWriter.Work(w, e.Entity, e.Task, e.Duration);
                break;
            case WorldEventKind.PickUp:
                TickFrameWriter.PickUp(w, e.Entity, e.Good);
                break;
            case WorldEventKind.Drop:
                TickFrameWriter.Drop(w, e.Entity, e.Good);
                break;
            case WorldEventKind.TreePlanted:
                TickFrameWriter.TreePlanted(w, e.Tile, e.MatureTick);
                break;
            case WorldEventKind.TreeRemoved:
            // Removed and felled trees reach the client as the same removal frame.
            case WorldEventKind.TreeFelled:
                TickFrameWriter.TreeRemoved(w, e.Tile);
                break;
            case WorldEventKind.CropPlanted:
                TickFrameWriter.CropPlanted(w, e.Tile, e.MatureTick);
                break;
            case WorldEventKind.CropRemoved:
                TickFrameWriter.CropRemoved(w, e.Tile);
                break;
            case WorldEventKind.MarkerPlaced:
                TickFrameWriter.Marker(w, e.Tile, e.Deposit, e.Amount);
                break;
            case WorldEventKind.OrdersChanged:
                // The player's whole order list and auto flag for that workshop type are resent,
                // not just the change.
                WriteOrders(w, world, e.Player, e.BuildingType);
                break;
            case WorldEventKind.AltitudeChanged:
                TickFrameWriter.AltitudeChanged(w, e.Tile, e.Amount);
                break;
            case WorldEventKind.TerrainChanged:
                // Amount carries the terrain value and is cast through byte, so only its low 8
                // bits reach the enum; the wear case below does the same.
                TickFrameWriter.TerrainChanged(w, e.Tile, (Terrain)(byte)e.Amount);
                break;
            case WorldEventKind.WearChanged:
                TickFrameWriter.WearChanged(w, e.Tile, (Wear)(byte)e.Amount);
                break;
            case WorldEventKind.SettlerHit:
                TickFrameWriter.SettlerHit(w, e.Entity, e.Amount);
                break;
            case WorldEventKind.SettlerDied:
                TickFrameWriter.SettlerDied(w, e.Entity);
                break;
            case WorldEventKind.Shot:
                TickFrameWriter.Shot(w, e.Entity, e.Tile, e.Amount);
                break;
            case WorldEventKind.BoatLoad:
                TickFrameWriter.BoatLoad(w, e.Entity, e.Amount, e.Initial);
                break;
            case WorldEventKind.StrengthChanged:
                TickFrameWriter.Strength(w, e.Player, e.Amount);
                break;
            case WorldEventKind.ScoutSent:
                TickFrameWriter.ScoutReady(w, e.Player, e.Amount);
                break;
            case WorldEventKind.EnemySighted:
                TickFrameWriter.EnemySighted(w, e.Player, e.Entity, e.Tile);
                break;
            case WorldEventKind.BuildingCaptured:
                TickFrameWriter.BuildingCaptured(w, e.Entity, e.Player);
                break;
            case WorldEventKind.PlayerChanged:
                WritePlayerStatus(w, world, e.Player);
                break;
            case WorldEventKind.ManaChanged:
                WriteMana(w, world, e.Player);
                break;
            case WorldEventKind.DiplomacyChanged:
                WriteDiplomacy(w, world);
                break;
            case WorldEventKind.AgreementsChanged:
                WriteAgreements(w, world, e.Player);
                break;
            case WorldEventKind.SpellCast:
                // Amount is reinterpreted as a Spell value for this event kind.
                TickFrameWriter.SpellCast(w, e.Player, (Spell)e.Amount, e.Tile, e.Duration);
                break;
            case WorldEventKind.RockChanged:
                TickFrameWriter.RockChanged(w, e.Tile, e.Amount, e.Rock, e.Initial);
                break;
            case WorldEventKind.TerritoryChanged:
                // The tile's whole sector is resent.
                WriteSectorTerritory(w, world, Sectors.Of(e.Tile));
                break;
            case WorldEventKind.SectorCrossed:
                // Nothing to send: the walk already carries the settler across.
                break;
            default:
                // A kind without a case here throws, so any new WorldEventKind must get a case,
                // even an empty one like SectorCrossed.
                throw new InvalidOperationException($"No encoding for world event {e.Kind}.");
        }
    }

    // One cost per spell; slot order = the Spell value.
    public static void WriteMana(ProtocolWriter w, World world, int player)
    {
        // For example, with SpellRules.Count of 3, slots 0, 1 and 2 hold the player's costs for
        // Spell values 0, 1 and 2.
        Span<int> costs = stackalloc int[SpellRules.Count];
        for (int i = 0; i < costs.Length; i++)
        {
            costs[i] = world.SpellCost(player, (Spell)(byte)i);
        }

        TickFrameWriter.Mana(w, player, world.Mana(player), costs);
    }

    // Every relation plus the notices and proposals still pending.
    public static void WriteDiplomacy(ProtocolWriter w, World world)
    {
        // Relations are passed as World holds them, while notices and proposals are copied into
        // new wire records.
        TickFrameWriter.Diplomacy(
            w,
            world.PlayerCount,
            world.Relations,
            [.. world.Notices.Select(n => new DiplomacyNotice(n.A, n.B, n.To, n.Tick))],
            [.. world.Proposals.Select(p => new DiplomacyProposal(p.From, p.To, p.Relation))]
        );
    }

    // A viewer receives the agreements it is party to plus every open post;
    // a negative player (spectator) receives them all.
    public static void WriteAgreements(ProtocolWriter w, World world, int player)
    {
        // For example, player 2 receives agreements where it gives or receives, plus open posts
        // addressed to TradeRules.AnyPlayer, but not one between players 0 and 1.
        TickFrameWriter.Agreements(
            w,
            [
                .. world
                    .Agreements.Where(a =>
                        player < 0
                        || a.Giver == player
                        || a.Receiver == player
                        || a.Receiver == TradeRules.AnyPlayer
                    )
                    .Select(ToWire),
            ]
        );
    }

    /// <summary>
    /// Copies each field of the sim agreement into the wire record in the same order, including its
    /// open and missed state.
    /// </summary>
    public static TradeAgreement ToWire(Agreement a) =>
        new(
            a.Id,
            a.Giver,
            a.Receiver,
            a.Good,
            a.Amount,
            a.Batches,
            a.Sent,
            a.KeepAbove,
            a.IntervalTicks,
            a.NextTick,
            a.ReturnGood,
            a.ReturnAmount,
            a.Open,
            a.Missed
        );

    // Verdict + score.
    public static void WritePlayerStatus(ProtocolWriter w, World world, int player) =>
        TickFrameWriter.PlayerStatus(w, player, world.Status(player), world.Progress(player));

    // The whole sector.
    public static void WriteSectorTerritory(
        ProtocolWriter w,
        World world,
        (int, int) sector
    )
    {
        // The buffer has 256 slots, and only the first count entries written by CopySector are
        // sent.
        Span<short> owners = stackalloc short[256];
        int count = world.Territory.CopySector(sector, owners);
        TickFrameWriter.SectorTerritory(w, sector.Item1, sector.Item2, owners[..count]);
    }

    // A player's orders for one workshop type, auto flag included.
    public static void WriteOrders(
        ProtocolWriter w,
        World world,
        int player,
        BuildingType workshop
    ) => TickFrameWriter.WorkshopOrders(w, player, workshop, world.OrdersAuto(player, workshop), world.Orders(player, workshop));

    // Every visited tile's wear, and every decorated tile's material.
    public static void WriteGround(ProtocolWriter w, HexMap map)
    {
        // Scans every tile; a tile with no wear and no cosmetic sends nothing, and one with both
        // sends two frames.
        for (int i = 0; i < map.TileCount; i++)
        {
            if (map.WearAt(i) != Wear.None)
            {
                TickFrameWriter.WearChanged(w, map.CoordOf(i), map.WearAt(i));
            }

            if (map.HasCosmetic(i))
            {
                TickFrameWriter.TerrainChanged(w, map.CoordOf(i), map.DrawnAt(i));
            }
        }
    }

    public static void WriteBuildingSnapshot(ProtocolWriter w, Building building) =>
        WriteBuilding(w, building, placed: false);

    /// <summary>
    /// Catch-up form of a settler: where it stands, what it does and carries, and the rest of its
    /// walk. A walk is sent from the tick its current step began, a piece of work up to its end.
    /// </summary>
    public static void WriteSettlerSnapshot(ProtocolWriter w, World world, int id)
    {
        Settler settler = world.GetSettler(id);
        // For example, a walking settler with WakeTick 120 and a first remaining step cost of 8
        // gets atTick 112, the tick that step began; any other state sends WakeTick, the end of
        // its current work. Walking needs at least one remaining cost.
        int atTick = settler.State == SettlerState.Walking ? settler.WakeTick - settler.RemainingCosts[0] : settler.WakeTick;
        TickFrameWriter.SettlerSnapshot(w, id, settler.Player, settler.Kind, settler.Home, settler.Tile, settler.State, settler.Task,
            settler.Carrying, atTick, settler.RemainingPath, settler.RemainingCosts, settler.Rank, settler.Hp, settler.Pace);
    }

    /// <summary>
    /// Recruit rank is sent only for barracks and is 0 for every other type, as in
    /// WriteBuildingStock.
    /// </summary>
    private static void WriteBuilding(ProtocolWriter w, Building building, bool placed)
    {
        // One slot per good, indexed by the Good value, filled by FillInputs.
        Span<int> inputs = stackalloc int[Rules.GoodCount];
        FillInputs(building, inputs);
        if (placed)
        {
            TickFrameWriter.BuildingPlaced(
                w,
                building.Id,
                building.Player,
                building.Type,
                building.Faction,
                building.Tile,
                building.Stage,
                building.BuildProgress,
                building.Priority,
                building.Demolishing,
                building.WaitingForTool,
                building.Stopped,
                building.Problem,
                building.LevelTarget,
                building.Type == BuildingType.Barracks ? building.RecruitRank : 0,
                inputs,
                building.OutputStock,
                building.Expansions,
                building.GuardsWanted,
                building.WorkCenter,
                GarrisonOf(building),
                BoatsOf(building),
                building.Turn
            );
        }
        else
        {
            TickFrameWriter.BuildingSnapshot(
                w,
                building.Id,
                building.Player,
                building.Type,
                building.Faction,
                building.Tile,
                building.Stage,
                building.BuildProgress,
                building.Priority,
                building.Demolishing,
                building.WaitingForTool,
                building.Stopped,
                building.Problem,
                building.LevelTarget,
                building.Type == BuildingType.Barracks ? building.RecruitRank : 0,
                inputs,
                building.OutputStock,
                building.Expansions,
                building.GuardsWanted,
                building.WorkCenter,
                GarrisonOf(building),
                BoatsOf(building),
                building.Turn
            );
        }
    }

    /// <summary>
    /// The partial update sent for BuildingChanged: stage, progress, flags, stock and packed
    /// garrison and boat data, without identity fields.
    /// </summary>
    private static void WriteBuildingStock(ProtocolWriter w, Building building)
    {
        Span<int> inputs = stackalloc int[Rules.GoodCount];
        FillInputs(building, inputs);
        TickFrameWriter.BuildingStock(
            w,
            building.Id,
            building.Stage,
            building.BuildProgress,
            building.Priority,
            building.Demolishing,
            building.WaitingForTool,
            building.Stopped,
            building.Problem,
            building.LevelTarget,
            building.Type == BuildingType.Barracks ? building.RecruitRank : 0,
            inputs,
            building.OutputStock,
            building.Expansions,
            building.GuardsWanted,
            building.WorkCenter,
            GarrisonOf(building),
            BoatsOf(building)
        );
    }

    // A dock's queue, the ready boat's progress (127 while no boat is
    // arriving) and the expedition phase, packed by DockRules. Only a dock
    // carries it.
    private static int BoatsOf(Building building) =>
        building.Type == BuildingType.Dock
            ? DockRules.Pack(
                building.BoatOrders,
                building.BoatReadyTick < 0 ? DockRules.WaitingForPlanks : building.BoatProgress,
                building.ExpeditionPhase
            )
            : 0;

    // A military building's garrison target packed by MilitaryRules; with no
    // target set, the type's default garrison.
    private static int GarrisonOf(Building building)
    {
        // Buildings that are not military send 0 in the garrison field.
        if (!MilitaryRules.IsMilitary(building.Type))
        {
            return 0;
        }

        // With no target set, the type's default garrison from MilitaryRules is packed instead.
        return MilitaryRules.Pack(
            building.GarrisonTarget ?? MilitaryRules.Garrison(building.Type)
        );
    }

    private static void FillInputs(Building building, Span<int> inputs)
    {
        for (int g = 0; g < inputs.Length; g++)
        {
            // Each index is cast to Good, so slot g holds the building's input stock of that good.
            inputs[g] = building.Input((Good)g);
        }
    }
}
