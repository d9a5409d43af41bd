using Settlings.Client.Core;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Tests.Protocol;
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
        Assert.Equal(SettlerState.Walking, carrier.StateAt(2));
        Assert.Equal(Home + new HexCoord(2, 0), carrier.TileAt(world.Map, 500));

        Send(world, 2, Placed(1, Home) with { Kind = K.BuildingStock, Stage = BuildingStage.Finished });
        Assert.False(world.Buildings[1].IsSite);
    }

    // Every kind the server sends is applied, none is refused as unknown; a territory event covers
    // a whole sector of 16 by 16 tiles.
    [Theory, MemberData(nameof(ProtocolCodecTests.Events), MemberType = typeof(ProtocolCodecTests))]
    public void EveryEventKindIsApplied(WireEvent e)
    {
        var world = World();
        Send(world, 1, Placed(1, Home), Spawned(4, SettlerKind.Carrier, Home));
        Send(world, 2, e.Kind == K.SectorTerritory ? e with { Owners = [.. Enumerable.Repeat(2, 256)] } : e);
    }

    [Fact]
    public void TheNearestOwnIdlePriestGoesToCast()
    {
        var world = World();
        Send(world, 1, Spawned(1, SettlerKind.Priest, new HexCoord(20, 4)), Spawned(2, SettlerKind.Priest, new HexCoord(6, 4)),
            Spawned(3, SettlerKind.Priest, new HexCoord(4, 4), player: 1), Spawned(4, SettlerKind.Carrier, Home));
        Assert.Equal(2, SpellCasting.NearestIdlePriest(world, Home));

        Send(world, 2, new WireEvent { Kind = K.Work, Id = 2, Task = SettlerTask.Cast, Duration = 50 });
        Assert.Equal(1, SpellCasting.NearestIdlePriest(world, Home));
        Assert.Equal(SpellRules.Of(Faction.Forest).Where(SpellRules.IsCast), SpellCasting.Spells(world).Where(s => s.Learnt).Select(s => s.Spell));
    }
}
