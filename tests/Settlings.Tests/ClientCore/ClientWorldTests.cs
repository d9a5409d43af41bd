/*
 * Feeds a ClientWorld tick frames passed through the protocol writer and reader, then checks what
 * it shows: building stages, where a walking settler stands, and the effect of each wire event
 * kind, plus which priest SpellCasting picks. The world has three players on a 64 by 64 map, with
 * its home tile at 3,4. Each event in the table is applied on top of the same opening frame, and
 * its reading must change from before to after.
 */
using Settlings.Client.Core;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using K = Settlings.Protocol.WireEventKind;

namespace Settlings.Tests.ClientCore;

public class ClientWorldTests
{
    static readonly HexCoord Home = new(3, 4);

    static ClientWorld World() => new(new WelcomeMessage(ProtocolVersion.Current, 0, 3, 64, 64, 0, Home,
        Factions: [Faction.Forest, Faction.Steppe, Faction.Desert]));

    // Frames travel through the codec as the server sends them.
    static void Send(ClientWorld world, int tick, params WireEvent[] events)
    {
        var w = new ProtocolWriter();
        ProtocolCodec.Write(w, new TickFrameMessage(tick, events));
        world.Apply(ProtocolCodec.ReadServer(w.ToArray()));
    }

    static WireEvent Placed(int id, HexCoord tile) => new() { Kind = K.BuildingPlaced, Id = id, BuildingType = BuildingType.Woodcutter, Faction = Faction.Forest, Tile = tile, Stage = BuildingStage.Site, Inputs = new int[36] };
    static WireEvent Spawned(int id, SettlerKind kind, HexCoord tile, int player = 0) => new() { Kind = K.SettlerSpawned, Id = id, Player = player, SettlerKind = kind, Home = -1, Tile = tile };

    [Fact]
    public void ABuildingAppearsAndASettlerWalks()
    {
        var world = World();
        Send(world, 1, Placed(1, Home), Spawned(4, SettlerKind.Carrier, Home),
            new WireEvent { Kind = K.Walk, Id = 4, Task = SettlerTask.ToSite, Tile = Home, Path = [HexDirection.East, HexDirection.East] });

        var building = world.Buildings[1];
        Assert.Equal((BuildingType.Woodcutter, Home, true), (building.Type, building.Tile, building.IsSite));
        var carrier = world.Settlers[4];
        // At 2 the carrier is still walking; at 500 it has finished both east steps, each adding 1
        // to X, so 3,4 becomes 5,4.
        Assert.Equal(SettlerState.Walking, carrier.StateAt(2));
        Assert.Equal(Home + new HexCoord(2, 0), carrier.TileAt(world.Map, 500));

        // A stock event with the Finished stage turns the site into a finished building, with no
        // new placement.
        Send(world, 2, Placed(1, Home) with { Kind = K.BuildingStock, Stage = BuildingStage.Finished });
        Assert.False(world.Buildings[1].IsSite);
    }

    /// <summary>
    /// Grown gets a tree and a crop in the opening frame, so the two removal events have something
    /// to remove.
    /// </summary>
    static readonly HexCoord T = new(6, 6), Grown = new(9, 6);

    // One event of each kind the server sends, what it changes, and that reading once applied.
    public static TheoryData<WireEvent, Func<ClientWorld, object?>, object?> Events => new()
    {
        { Placed(2, T), w => w.BuildingAt(T)?.Type, BuildingType.Woodcutter },
        { Placed(2, T) with { Kind = K.BuildingSnapshot }, w => w.BuildingAt(T)?.Type, BuildingType.Woodcutter },
        { Placed(1, Home) with { Kind = K.BuildingStock, Stage = BuildingStage.Finished }, w => w.Buildings[1].IsSite, false },
        { new() { Kind = K.SettlerAssigned, Id = 4, SettlerKind = SettlerKind.Swordsman, Home = -1 }, w => w.Settlers[4].Kind, SettlerKind.Swordsman },
        { Spawned(5, SettlerKind.Geologist, T), w => w.Settlers.GetValueOrDefault(5)?.Kind, SettlerKind.Geologist },
        { new() { Kind = K.SettlerSnapshot, Id = 5, SettlerKind = SettlerKind.Carrier, Home = -1, Tile = T, State = SettlerState.Working, Task = SettlerTask.Build, AtTick = 20 }, w => w.Settlers.GetValueOrDefault(5)?.Kind, SettlerKind.Carrier },
        { new() { Kind = K.Walk, Id = 4, Task = SettlerTask.ToSite, Tile = Home, Path = [HexDirection.East] }, w => w.Settlers[4].StateAt(2), SettlerState.Walking },
        { new() { Kind = K.Work, Id = 4, Task = SettlerTask.Build, Duration = 9 }, w => w.Settlers[4].StateAt(2), SettlerState.Working },
        { new() { Kind = K.PickUp, Id = 4, Good = Good.Plank }, w => w.Settlers[4].Carrying, Good.Plank },
        { new() { Kind = K.Drop, Id = 4, Good = Good.Log }, w => w.Settlers[4].Carrying, null },
        { new() { Kind = K.TreePlanted, Tile = T, AtTick = 50 }, w => w.Trees.ContainsKey(T), true },
        { new() { Kind = K.TreeRemoved, Tile = Grown }, w => w.Trees.ContainsKey(Grown), false },
        { new() { Kind = K.CropPlanted, Tile = T, AtTick = 60 }, w => w.Crops.ContainsKey(T), true },
        { new() { Kind = K.CropRemoved, Tile = Grown }, w => w.Crops.ContainsKey(Grown), false },
        { new() { Kind = K.ForgetSettler, Id = 4 }, w => w.Settlers.ContainsKey(4), false },
        { new() { Kind = K.ForgetBuilding, Id = 1 }, w => w.Buildings.ContainsKey(1), false },
        { new() { Kind = K.SectorShown, SectorX = 1, SectorY = 1 }, w => w.VisibleSectors.Contains((1, 1)), true },
        { new() { Kind = K.SectorHidden }, w => w.VisibleSectors.Contains((0, 0)), false },
        // A territory event covers a whole sector of 16 by 16 tiles.
        { new() { Kind = K.SectorTerritory, Owners = [.. Enumerable.Repeat(2, 256)] }, w => w.OwnerOf(Home), 2 },
        { new() { Kind = K.RockChanged, Tile = T, Amount = 5, Rock = RockSize.Large, Initial = 9 }, w => w.Rocks.ContainsKey(T), true },
        { new() { Kind = K.Marker, Tile = T, Deposit = Resource.Gold, Amount = 4 }, w => w.Markers.GetValueOrDefault(T).Left, 4 },
        { new() { Kind = K.WorkshopOrders, Player = 1, BuildingType = BuildingType.Toolsmith, Auto = true, Orders = [Good.Axe] }, w => w.Orders(1, BuildingType.Toolsmith).Auto, true },
        { new() { Kind = K.AltitudeChanged, Tile = T, Amount = 12 }, w => w.Map.Altitude(T), 12 },
        { new() { Kind = K.TerrainChanged, Tile = T, Amount = (int)Terrain.Flowers }, w => w.ServerDrawnAt(w.Map.IndexOf(T)), Terrain.Flowers },
        { new() { Kind = K.WearChanged, Tile = T, Amount = (int)Wear.Road }, w => w.Map.WearAt(w.Map.IndexOf(T)), Wear.Road },
        { new() { Kind = K.SettlerHit, Id = 4, Amount = 7 }, w => w.Settlers[4].Hp, 7 },
        { new() { Kind = K.SettlerDied, Id = 4 }, w => w.Deaths.Count, 1 },
        { new() { Kind = K.Shot, Id = 4, Tile = T, Amount = 1 }, w => w.Shots.Count, 1 },
        { new() { Kind = K.BoatLoad, Id = 4, Amount = 3, Initial = 2 }, w => w.Settlers[4].Ammunition, 3 },
        { new() { Kind = K.BuildingCaptured, Id = 1, Player = 2 }, w => w.Buildings[1].Player, 2 },
        { new() { Kind = K.Strength, Player = 1, Amount = 80 }, w => w.StrengthAbroad(1), 80 },
        { new() { Kind = K.ScoutReady, Player = 1, AtTick = 70 }, w => w.ScoutReadyTick(1), 70 },
        { new() { Kind = K.PlayerStatus, Player = 1, Status = PlayerStatus.Won, Amount = 100 }, w => w.StatusOf(1), PlayerStatus.Won },
        { new() { Kind = K.Mana, Player = 1, Amount = 40, Costs = [1, 2, 3, 4, 5, 6, 7] }, w => w.Mana(1), 40 },
        { new() { Kind = K.SpellCast, Player = 1, Spell = Spell.Bloom, Tile = T, Duration = 30 }, w => w.Effects.Count, 1 },
        { new() { Kind = K.EnemySighted, Player = 1, Id = 1, Tile = T }, w => w.LastAlarm?.Tile, T },
        { new() { Kind = K.Diplomacy, Amount = 3, Relations = [Relation.Alliance, Relation.Peace, Relation.War, Relation.Peace, Relation.Alliance, Relation.Alliance, Relation.War, Relation.Alliance, Relation.Alliance], Notices = [], Proposals = [] }, w => w.RelationOf(0, 1), Relation.Peace },
        { new() { Kind = K.Agreements, Agreements = [new(1, 0, 255, Good.Plank, 5, 2, 1, 10, 100, 200, Good.Stone, 3, true, 1)] }, w => w.Agreements.Count, 1 },
    };

    /// <summary>
    /// Each row holds an event, a reading of the world and the value expected afterwards, and each
    /// reading is chosen so the event changes it: the carrier holds a log from the opening PickUp,
    /// so a Drop reads null and a PickUp of Plank reads Plank; the territory row's 256 owners of 2
    /// cover the sector holding Home; and RelationOf(0,1) reads Peace whether the nine relations of
    /// three players run by rows or by columns, since entries 1 and 3 are both Peace.
    /// </summary>
    [Theory, MemberData(nameof(Events))]
    public void EveryEventKindIsApplied(WireEvent e, Func<ClientWorld, object?> read, object? expected)
    {
        var world = World();
        // Building 1 on Home, carrier 4 with a log, a tree and a crop on Grown, and sector 0,0
        // shown give the forget, removal, drop and hidden-sector rows something to undo.
        Send(world, 1, Placed(1, Home), Spawned(4, SettlerKind.Carrier, Home), new WireEvent { Kind = K.PickUp, Id = 4, Good = Good.Log },
            new WireEvent { Kind = K.TreePlanted, Tile = Grown }, new WireEvent { Kind = K.CropPlanted, Tile = Grown }, new WireEvent { Kind = K.SectorShown });
        var before = read(world);
        Send(world, 2, e);
        // Pairing each value with the event kind makes a failure name its event, and the NotEqual
        // first shows that the event, not the opening frame, made the change.
        Assert.NotEqual((e.Kind, expected), (e.Kind, before));
        Assert.Equal((e.Kind, expected), (e.Kind, read(world)));
    }

    [Fact]
    public void TheNearestOwnIdlePriestGoesToCast()
    {
        var world = World();
        Send(world, 1, Spawned(1, SettlerKind.Priest, new HexCoord(20, 4)), Spawned(2, SettlerKind.Priest, new HexCoord(6, 4)),
            Spawned(3, SettlerKind.Priest, new HexCoord(4, 4), player: 1), Spawned(4, SettlerKind.Carrier, Home));
        // Priest 2 at 6,4 is nearer Home at 3,4 than priest 1 at 20,4; priest 3 at 4,4 is nearer
        // still but belongs to player 1, and settler 4 is a carrier.
        Assert.Equal(2, SpellCasting.NearestIdlePriest(world, Home));

        Send(world, 2, new WireEvent { Kind = K.Work, Id = 2, Task = SettlerTask.Cast, Duration = 50 });
        // While priest 2 works on a cast it is not idle, so the farther priest 1 is picked.
        Assert.Equal(1, SpellCasting.NearestIdlePriest(world, Home));
    }
}
