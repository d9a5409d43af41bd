/*
 * Round-trip tests for ProtocolCodec. Client messages, server messages and wire events wrapped in
 * a TickFrameMessage are written to bytes, read back, and compared by strict structural
 * equivalence. A last test cuts an encoded frame at every shorter length and expects the same
 * end-of-message error.
 */
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using K = Settlings.Protocol.WireEventKind;

namespace Settlings.Tests.Protocol;

public class ProtocolCodecTests
{
    static readonly HexCoord T = new(3, 4);

    /// <summary>
    /// The two overloads pick the matching ProtocolCodec.Write by the message's static type.
    /// </summary>
    static byte[] Bytes(ServerMessage m) { var w = new ProtocolWriter(); ProtocolCodec.Write(w, m); return w.ToArray(); }
    static byte[] Bytes(ClientMessage m) { var w = new ProtocolWriter(); ProtocolCodec.Write(w, m); return w.ToArray(); }

    /// <summary>
    /// Client messages to round-trip, one of each listed kind.
    /// </summary>
    public static TheoryData<ClientMessage> ClientMessages => new(
        new HelloMessage(ProtocolVersion.Current, "Ann", ClientRole.Spectator, 7, 12),
        new CommandMessage(5, CommandKind.MoveSoldiers, T, BuildingType.Castle, 2, [1, 300]),
        new SetSettingsMessage(GameSettings.Default),
        new SetReadyMessage(true),
        new StartGameMessage(),
        new SetFactionMessage(Faction.Desert));

    /// <summary>
    /// Server messages to round-trip; LobbyStateMessage and ShadowMessage carry -1 values and an
    /// empty name, so negative and empty fields are encoded too.
    /// </summary>
    public static TheoryData<ServerMessage> ServerMessages => new(
        new WelcomeMessage(ProtocolVersion.Current, 1, 2, 128, 96, 10, T, ClientRole.Player, 99, false, MatchRules.Economy(Good.Gold, 5), [Faction.Steppe, Faction.Desert], MapShape.Rows),
        new HandshakeRejectedMessage(RejectReason.NameInUse),
        new CommandResultMessage(3, CommandOutcome.BlockedTile),
        new TerrainChunkMessage(0, [Terrain.Grass, Terrain.Grass, Terrain.Path]),
        new AltitudeChunkMessage(5, [1, 3, 2]),
        new FishChunkMessage(0, [0, 4, 4]),
        new LobbyStateMessage(GameSettings.Default, 1, -1, [new("Ann", true), new("", false)]),
        new ShadowMessage(8, -1, [1, 2, 3]),
        new TickFrameMessage(7, []));

    /// <summary>
    /// A building event with most optional fields set, reused through with expressions below.
    /// </summary>
    static readonly WireEvent Building = new() { Id = 1, Player = 2, BuildingType = BuildingType.Castle, Faction = Faction.Desert, Turn = 3, Tile = T, Stage = BuildingStage.Finished, Progress = 40, Priority = true, Stopped = true, Problem = WorkProblem.NoFood, LevelTarget = 5, RecruitRank = 2, Inputs = [1, 2], Output = 3, Expansions = PostExpansions.Stables, Guards = 2, WorkCenter = T, Garrison = 0x23 };

    /// <summary>
    /// Some kinds appear twice, once full and once sparse: the snapshot building with LevelTarget
    /// and WorkCenter nulled, a sparse SettlerSnapshot, and a RockChanged with only a tile. This
    /// way both the present and the absent form of optional fields are encoded.
    /// </summary>
    public static TheoryData<WireEvent> Events => new(
        Building with { Kind = K.BuildingPlaced },
        Building with { Kind = K.BuildingSnapshot, LevelTarget = null, WorkCenter = null },
        new WireEvent { Kind = K.BuildingStock, Id = 1, Stage = BuildingStage.Site, Inputs = [], LevelTarget = 0 },
        new WireEvent { Kind = K.SettlerAssigned, Id = 4, SettlerKind = SettlerKind.Swordsman, Home = -1, Rank = 2 },
        new WireEvent { Kind = K.SettlerSpawned, Id = 4, Player = 1, SettlerKind = SettlerKind.Carrier, Home = 6, Tile = T, Rank = 1 },
        new WireEvent { Kind = K.Walk, Id = 4, Task = SettlerTask.ToResource, Tile = T, Path = [HexDirection.East, HexDirection.NorthEast, HexDirection.West], Pace = WalkPace.Brisk },
        new WireEvent { Kind = K.Work, Id = 4, Task = SettlerTask.Outpost, Duration = 9 },
        new WireEvent { Kind = K.PickUp, Id = 4, Good = Good.Plank },
        new WireEvent { Kind = K.TreePlanted, Tile = T, AtTick = 50 },
        new WireEvent { Kind = K.TreeRemoved, Tile = T },
        new WireEvent { Kind = K.SettlerSnapshot, Id = 4, Player = 1, SettlerKind = SettlerKind.Swordsman, Home = 2, Tile = T, State = SettlerState.Walking, Task = SettlerTask.ToFight, Carrying = Good.Log, AtTick = 20, Path = [HexDirection.East, HexDirection.SouthWest], StepCosts = [3, 4], Rank = 1, Amount = 30, Pace = WalkPace.Swift },
        new WireEvent { Kind = K.SettlerSnapshot, Id = 5, SettlerKind = SettlerKind.Carrier, Home = -1, Tile = T, State = SettlerState.Working, Task = SettlerTask.Build, AtTick = 20 },
        new WireEvent { Kind = K.ForgetSettler, Id = 4 },
        new WireEvent { Kind = K.SectorShown, SectorX = 2, SectorY = 3 },
        new WireEvent { Kind = K.RockChanged, Tile = T, Amount = 5, Rock = RockSize.Large, Initial = 9 },
        new WireEvent { Kind = K.RockChanged, Tile = T },
        new WireEvent { Kind = K.SectorTerritory, SectorX = 1, SectorY = 2, Owners = [-1, -1, 0, 3, 3] },
        new WireEvent { Kind = K.CropPlanted, Tile = T, AtTick = 60 },
        new WireEvent { Kind = K.CropRemoved, Tile = T },
        new WireEvent { Kind = K.Marker, Tile = T, Deposit = Resource.Gold, Amount = 4 },
        new WireEvent { Kind = K.WorkshopOrders, Player = 1, BuildingType = BuildingType.Toolsmith, Auto = true, Orders = [Good.Axe, Good.Saw] },
        new WireEvent { Kind = K.AltitudeChanged, Tile = T, Amount = 12 },
        new WireEvent { Kind = K.SettlerHit, Id = 4, Amount = 7 },
        new WireEvent { Kind = K.Strength, Player = 1, Amount = 80 },
        new WireEvent { Kind = K.BuildingCaptured, Id = 1, Player = 2 },
        new WireEvent { Kind = K.PlayerStatus, Player = 1, Status = PlayerStatus.Won, Amount = 100 },
        new WireEvent { Kind = K.Mana, Player = 1, Amount = 40, Costs = [1, 2, 3, 4, 5, 6, 7] },
        new WireEvent { Kind = K.SpellCast, Player = 1, Spell = Spell.Bloom, Tile = T, Duration = 30 },
        new WireEvent { Kind = K.ScoutReady, Player = 1, AtTick = 70 },
        new WireEvent { Kind = K.Diplomacy, Amount = 3, Relations = [Relation.Alliance, Relation.Peace, Relation.War, Relation.Peace, Relation.Alliance, Relation.Alliance, Relation.War, Relation.Alliance, Relation.Alliance], Notices = [new(0, 2, Relation.War, 5)], Proposals = [new(1, 0, Relation.Alliance)] },
        new WireEvent { Kind = K.Agreements, Agreements = [new(1, 0, 255, Good.Plank, 5, 2, 1, 10, 100, 200, Good.Stone, 3, true, 1), new(2, 1, 0, Good.Log, 1, 1, 0, 0, 50, 60)] },
        new WireEvent { Kind = K.TerrainChanged, Tile = T, Amount = (int)Terrain.Flowers },
        new WireEvent { Kind = K.WearChanged, Tile = T, Amount = (int)Wear.Road },
        new WireEvent { Kind = K.Shot, Id = 4, Tile = T, Amount = 1 },
        new WireEvent { Kind = K.BoatLoad, Id = 4, Amount = 3, Initial = 2 },
        new WireEvent { Kind = K.EnemySighted, Player = 1, Id = 1, Tile = T });

    [Theory, MemberData(nameof(ClientMessages))]
    public void ClientMessageRoundTrips(ClientMessage m) => Assert.Equivalent(m, ProtocolCodec.ReadClient(Bytes(m)), strict: true);

    [Theory, MemberData(nameof(ServerMessages))]
    public void ServerMessageRoundTrips(ServerMessage m) => Assert.Equivalent(m, ProtocolCodec.ReadServer(Bytes(m)), strict: true);

    [Theory, MemberData(nameof(Events))]
    public void EventRoundTripsInATickFrame(WireEvent e)
    {
        // The event is put in twice, so a misread length for the first would shift the second and
        // fail the comparison.
        var frame = new TickFrameMessage(9, [e, e]);
        Assert.Equivalent(frame, ProtocolCodec.ReadServer(Bytes(frame)), strict: true);
    }

    [Fact]
    public void TruncatedFrameFailsAtEndOfMessage()
    {
        // Two different events give the frame more than one boundary to cut across.
        var bytes = Bytes(new TickFrameMessage(9, [Building with { Kind = K.BuildingPlaced }, new WireEvent { Kind = K.SettlerDied, Id = 4 }]));
        // Every prefix from one byte to one short of the whole must fail with this exact message;
        // an empty input is not tried.
        for (var n = 1; n < bytes.Length; n++)
            Assert.Equal("Unexpected end of message.", Assert.Throws<ProtocolException>(() => ProtocolCodec.ReadServer(bytes[..n])).Message);
    }
}
