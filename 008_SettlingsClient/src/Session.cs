/*
 * Sets up one game for the local player in one of three ways: hosting it here (Start), connecting
 * to someone else's (Join and Remote), or watching a saved replay (Replay). Hosting either runs a
 * server in this process directly or, for a lobby with a port, runs it through a Migration over a
 * MeshNode so another peer can take over as host. Every path ends in the private constructor,
 * which holds the client, the optional server, migration and mesh, and an optional ChainBot.
 * Update is meant to run once a frame; it polls the migration or the client, then the bot. Dispose
 * closes everything the session made.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Net.Http;
using System.Runtime.InteropServices;
using Godot;
using Settlings.Client.Core;
using Settlings.Client.Core.Bots;
using Settlings.Hosting;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Sim;
using Settlings.Sim.Pathfinding;
using Settlings.Sim.Replays;
using Settlings.Protocol;
using Settlings.Shared.Grid;
using Settlings.Transport;
using Settlings.Transport.Linking;
using Settlings.Transport.Nat;
using System.Threading.Tasks;

namespace Settlings.Client;

/// <summary>
/// One game from the player's side: the local client and, when this process
/// runs one, its server.
/// </summary>
public sealed class Session : IDisposable
{
    /// <summary>
    /// The client this player acts through; on a migration path it is the migration's own client,
    /// which Migration.Dispose closes instead of this session.
    /// </summary>
    public GameClient Local { get; }

    /// <summary>
    /// The host migration this game runs through. Null for a game without one.
    /// </summary>
    public Migration? Migration { get; }

    /// <summary>
    /// The server built directly by Create or Replay. It stays null on migration paths, where the
    /// migration holds the server and CurrentHost reads it from there.
    /// </summary>
    readonly LocalServer? _fixedHost;
    /// <summary>
    /// Null unless the constructor is given at least one chain.
    /// </summary>
    readonly ChainBot? _autoBuild;
    /// <summary>
    /// Set only on the migration paths, and disposed last in Dispose, after the migration that runs
    /// over it.
    /// </summary>
    readonly MeshNode? _mesh;

    /// <summary>
    /// Set by Start when a code is to be shared, and cleared in Dispose.
    /// </summary>
    LinkAnnouncement? _link;

    /// <summary>
    /// A default AutoBuild has Chains 0, so passing default (as spectators and replays do) means no
    /// bot.
    /// </summary>
    private Session(GameClient local, LocalServer? host, AutoBuild autoBuild,
        Migration? migration = null, MeshNode? mesh = null)
    {
        Local = local;
        _fixedHost = host;
        Migration = migration;
        _mesh = mesh;
        if (autoBuild.Chains > 0)
            _autoBuild = new ChainBot(local, autoBuild.Chains,
                autoBuild.CarriersPerChain);
    }

    /// <summary>
    /// The server in this process: the migration's current one, else the fixed host.
    /// </summary>
    LocalServer? CurrentHost => Migration?.Server ?? _fixedHost;

    /// <summary>
    /// On a migration path this follows whether this side currently runs the server, so it can
    /// change during a game.
    /// </summary>
    public bool IsEmbedded => CurrentHost is not null;
    public bool IsReplay => CurrentHost?.IsReplay == true;
    public bool ReplayFinished => CurrentHost?.ReplayFinished == true;
    /// <summary>
    /// A migrating host's server listens on the mesh's transport, so its port comes from the mesh;
    /// otherwise the fixed host's own port is used. Remote sessions have neither and get null,
    /// which makes Start skip the router and the room code.
    /// </summary>
    public int? ListenPort =>
        Migration?.Server is not null ? _mesh?.LocalPort : _fixedHost?.ListenPort;
    /// <summary>
    /// Only the message of the server's fault is kept; null when there is no server or no fault.
    /// </summary>
    public string? Fault => CurrentHost?.Fault?.Message;

    /// <summary>Tick rate as a multiple of the normal one.</summary>
    public double Speed
    {
        // Reads 1 without a server here; the setter does nothing then, so a joiner cannot change
        // the tick rate.
        get => CurrentHost?.Speed ?? 1;
        set
        {
            if (CurrentHost is { } h) h.Speed = value;
        }
    }

    /// <summary>Milliseconds the last tick cost.</summary>
    public double LastServerMs => CurrentHost?.LastTickMs ?? 0;

    /// <summary>
    /// True as soon as the announcement exists, before it has a code or a problem to report.
    /// </summary>
    public bool SharesCode => _link is not null;
    /// <summary>The room code others type to join, once the announcement has one.</summary>
    public string? JoinCode => _link?.Code;
    /// <summary>Where that code leads.</summary>
    public string? CodeAddress => _link?.Address;
    /// <summary>The automatic port forwarding, when one is asked for; null once closed.</summary>
    public PortForward? Router { get; private set; }
    /// <summary>
    /// Whatever problem the announcement reports; null when there is no announcement.
    /// </summary>
    public string? CodeProblem => _link?.Problem;

    /// <summary>
    /// Empty when the assembly carries no informational version; the value is sent with the room
    /// code and shown back to joiners by Join.
    /// </summary>
    static string GameVersion =>
        typeof(Session).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>
    /// Builds the game, then adds port forwarding and a room code only when the server listens on a
    /// port. The router is made first so its Settled value can be handed to the announcement;
    /// without OpenPort that argument is null.
    /// </summary>
    public static Session Start(LocalGame game)
    {
        var session = Create(game);
        // A session without a listening port gets neither a router nor a code.
        if (session.ListenPort is not { } port) return session;

        if (game.OpenPort)
            session.Router = new PortForward(port, name: "Waywrights", onStatus: m => GD.Print($"[router] {m}"));
        if (game.ShareCode)
            session._link = new LinkAnnouncement(port, "udp", GameVersion,
                name: game.Name, onStatus: m => GD.Print($"[link] {m}"),
                mapped: session.Router?.Settled);
        return session;
    }

    /// <summary>
    /// Join what the host shared: a room code, which is looked up first, or an address.
    /// </summary>
    public static Session Join(string text, string name, AutoBuild autoBuild,
        bool spectate = false, string? pin = null)
    {
        // Text that does not parse as a room code is taken as an address and passed straight to
        // Remote, trimmed.
        if (!Settlings.Transport.Linking.JoinCode.TryParse(text, out var code))
            return Remote(text.Trim(), name, autoBuild, spectate, pin);

        LinkedGame found;
        // The lookup runs on the thread pool and this call blocks until it completes; a failed
        // lookup throws out of Join, and the service is disposed either way.
        using (var service = new LinkService())
            found = Task.Run(() => service.Lookup(code)).GetAwaiter().GetResult();
        // The version is printed only when the host announced a non-empty one.
        GD.Print($"[link] {code} is {found.ConnectString}"
            + (found.Version.Length > 0 ? $" (version {found.Version})" : ""));

        // A pin given by hand wins over the code's own.
        return Remote(found.ConnectString, name, autoBuild, spectate,
            string.IsNullOrWhiteSpace(pin) ? found.Pin : pin);
    }

    /// <summary>
    /// Picks one of three hosting paths: a lobby with a listen port hosts through a migration, a
    /// lobby without one runs a plain lobby server, and anything else generates a scenario here and
    /// serves it at once. Every path disposes what it built if a later step throws.
    /// </summary>
    private static Session Create(LocalGame game)
    {
        if (game.Lobby && game.ListenPort is { } lobbyPort)
            return HostWithMigration(game, lobbyPort);
        if (game.Lobby)
        {
            var lobbyHost = LocalServer.Lobby(game.Settings, listenPort: game.ListenPort,
                record: game.RecordPath is null
                    ? null
                    : p => ReplayRecorder.Create(game.RecordPath, p));
            try
            {
                // The local player connects before Start, so it is the first one seated.
                var first = lobbyHost.Connect(game.Name, ClientRole.Player);
                var session = new Session(first, lobbyHost, game.AutoBuild);
                lobbyHost.Start();
                return session;
            }
            catch
            {
                lobbyHost.Dispose();
                throw;
            }
        }

        // Only seats someone will play: a watcher's game has AI seats only, and a
        // remote player's is left open for whoever joins.
        var factions = game.Spectate
            ? ImmutableCollectionsMarshal.AsImmutableArray(Enumerable.Range(0, game.Players)
                .Select(game.BotFactionOf).ToArray())
            : ImmutableCollectionsMarshal.AsImmutableArray(new[] { game.Faction }
                .Concat(Enumerable.Range(0, game.Bots).Select(game.BotFactionOf))
                .Concat(Enumerable.Repeat(Faction.Forest, game.RemoteSeats)).ToArray());
        // AI seats are marked only at the hard level, and not in a sandbox.
        bool aiSees(int slot) => game.BotLevel == AiLevel.Hard && !game.Sandbox;
        // The human's seat is never marked; AI seats all share one answer, since aiSees ignores
        // its slot. Example: two bots and one remote seat at the hard level outside a sandbox give
        // [false, true, true, false].
        var visible = game.Spectate
            ? ImmutableCollectionsMarshal.AsImmutableArray(Enumerable.Range(0, game.Players)
                  .Select(seat => aiSees(seat)).ToArray())
            : ImmutableCollectionsMarshal.AsImmutableArray(new[] { false }
                  .Concat(Enumerable.Repeat(aiSees(0), game.Bots))
                  .Concat(Enumerable.Repeat(false, game.RemoteSeats)).ToArray());
        // Teams are optional, but when given there must be exactly one entry per player.
        if (!game.Teams.IsDefaultOrEmpty
            && (game.Teams.Length != game.Players))
            throw new ArgumentException(
                $"--teams needs one team for each of the {game.Players} players.");

        // Team numbers come in counted from 1 and are stored counted from 0, so team 1 becomes 0;
        // no teams passes a default array.
        var scenario = Settlings.Sim.Scenarios.Generate(new ScenarioSpec(
            game.Width, game.Height, game.Players, game.Seed, 0.01,
            game.Sandbox, game.Rules, factions, visible,
            game.Teams.IsDefaultOrEmpty ? default
                : ImmutableCollectionsMarshal.AsImmutableArray(
                    game.Teams.Select(t => t - 1).ToArray()), game.MapKind));
        // Every demo below refuses --record. Each edits the generated world before the recorder is
        // made at the end, and any failed requirement throws before a server exists.
        if (game.Skirmish is { } armies)
        {
            if (!game.Sandbox || game.RecordPath is not null || game.Players < 2)
                throw new ArgumentException("--skirmish needs --sandbox, a second player and no --record.");
            SpawnArmies(scenario.World, armies);
        }
        if (game.TradeDemo)
        {
            if (game.RecordPath is not null || game.Players < 2)
                throw new ArgumentException("--trade-demo needs a second player and no --record.");
            SetUpTrade(scenario);
        }
        if (game.PioneerDemo)
        {
            if (game.RecordPath is not null || game.Sandbox)
                throw new ArgumentException("--pioneer-demo needs a real game and no --record.");
            SetUpPioneers(scenario);
        }
        if (game.WorkDemo)
        {
            if (game.RecordPath is not null)
                throw new ArgumentException("--work-demo needs no --record.");
            SetUpWork(scenario);
        }
        if (game.BoatDemo)
        {
            if (game.RecordPath is not null || game.MapKind == MapKind.Open)
                throw new ArgumentException("--boat-demo needs a map with sea and no --record.");
            SetUpBoats(scenario);
        }
        if (game.SiegeDemo)
        {
            if (game.RecordPath is not null || game.Players < 2)
                throw new ArgumentException("--siege-demo needs a second player and no --record.");
            var siegeWorld = scenario.World;
            // Only i that divide by 3 count, giving nine candidates from -12 to 12, and the loop
            // stops after eight soldiers. The offset row is i / 2 + 5 with truncating division, so
            // i = -9 gives 10 across and 1 down, and i = 12 gives 10 and 11. Off-map or impassable
            // tiles are skipped without counting.
            for (int stood = 0, i = -12; i <= 12 && stood < 8; i++)
            {
                var t = scenario.StartTiles[0] + new HexCoord(10, i / 2 + 5);
                if (!siegeWorld.Map.Contains(t) || !TerrainRules.IsPassable(siegeWorld.Map[t]) || i % 3 != 0) continue;
                siegeWorld.SpawnSoldier(1, SettlerKind.Swordsman, 3, t);
                stood++;
            }
        }
        if (game.TowerDemo)
        {
            if (game.RecordPath is not null)
                throw new ArgumentException("--tower-demo needs no --record.");
            SetUpTowers(scenario);
        }
        if (game.HuntDemo)
        {
            if (game.RecordPath is not null)
                throw new ArgumentException("--hunt-demo needs no --record.");
            SetUpHunt(scenario);
        }
        // Made after all demo set-up, so the recording starts from the world as the demos left it.
        var recorder = game.RecordPath is null
            ? null : ReplayRecorder.Create(game.RecordPath, scenario);

        // If the server was never built, the recorder is disposed directly; once the server
        // exists, only the server is disposed.
        LocalServer? host = null;
        try
        {
            host = new LocalServer(
                t => new GameServer(scenario, t, recorder: recorder),
                listenPort: game.ListenPort, recorder: recorder);
            var local = host.Connect(game.Name, game.Spectate ? ClientRole.Spectator : ClientRole.Player);
            // Seat names count from 1; a sandbox gets plain bots, any other game AI players at the
            // chosen level.
            for (int i = 0; i < game.Bots; i++)
                if (game.Sandbox) host.AddBot($"Bot {i + 1}");
                else host.AddAi($"AI {i + 1} ({game.BotLevel})", game.BotLevel);

            // A spectator gets no auto-build. The session is made before the fast-forward so
            // PollLocal can be handed to it, letting the client and the bot keep up while the
            // server runs ahead.
            var session = new Session(local, host, game.Spectate ? default : game.AutoBuild);
            // Fast-forward as far as asked, then run.
            host.FastForward(game.FastForwardTicks, session.PollLocal);
            host.Start();
            return session;
        }
        catch
        {
            if (host is not null) host.Dispose();
            else recorder?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Host a lobby that can survive losing its host: the server listens on a
    /// <see cref="MeshNode"/>, and this side plays through a <see cref="Migration"/>.
    /// </summary>
    private static Session HostWithMigration(LocalGame game, int port)
    {
        // The server listens only on the mesh's host transport, and this player plays through the
        // migration's client rather than a direct connection. On failure, the migration (if made)
        // and then the mesh are disposed.
        var mesh = new MeshNode(port);
        Migration? migration = null;
        try
        {
            var round = LocalServer.Lobby(game.Settings, transports: [mesh.Host],
                record: game.RecordPath is null ? null
                    : scenario => ReplayRecorder.Create(game.RecordPath, scenario),
                shadows: true);
            migration = new Migration(
                mesh, game.Name, log: m => GD.Print($"[migration] {m}"));
            // The AI seats go on the roster, so whoever takes over as host brings them back.
            var roster = Enumerable.Range(0, game.Settings.Slots.Length)
                .Where(slot => game.Settings.Slots[slot].Kind == SlotKind.Ai)
                .Select(slot => new RosterAi(
                    LobbyServer.AiName(slot, game.Settings.Slots[slot].Level),
                    game.Settings.Slots[slot].Level));
            // The roster lists each lobby slot of kind Ai with its lobby name and level; it is
            // built lazily, so it is read when Host reads it.
            migration.Host(round, roster);
            // The hosting player's hello is sent before the round runs, so it is seated first and
            // hosts the lobby even when a joiner's hello arrives before this client's first frame.
            migration.Client.Poll();
            // Started only after the hosting player's hello has been polled out.
            round.Start();
            // No fixed host is kept: CurrentHost and ListenPort read the server from the migration
            // and the port from the mesh.
            return new Session(migration.Client, null, game.AutoBuild,
                migration, mesh);
        }
        catch
        {
            migration?.Dispose();
            mesh.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Orders two pioneers at the start, steps the world until two exist or 840 steps pass, then
    /// sends them to the edge of player 0's land and runs 1260 more steps.
    /// </summary>
    static void SetUpPioneers(Scenario scenario)
    {
        var world = scenario.World;
        var start = scenario.StartTiles[0];

        // Pioneers, made at the start.
        world.Step([PlayerCommand.MakePioneers(0, 9000, start, 2)]);
        // Rescans every settler on each call, so later calls also see pioneers made after the
        // first one.
        List<int> Settlers() => Enumerable.Range(0, world.SettlerCount)
            .Where(id => world.GetSettler(id) is { Kind: SettlerKind.Pioneer, Player: 0 }).ToList();
        for (int t = 0; t < 840 && Settlers().Count < 2; t++) world.Step();

        // The edge of their land, in the first direction where the ground within
        // eight tiles of it is all open land.
        var target = start;
        // From the start, walks each direction while the next tile is owned by player 0, so c ends
        // on the last owned tile. The first direction whose surroundings within distance 8 on the
        // map are all grass, steppe, savanna or meadow is chosen; if none qualifies, the edge
        // found in the last direction is used.
        foreach (var dir in HexDirections.All.ToArray())
        {
            var c = start;
            while (world.OwnerOf(c + HexDirections.Offset(dir)) == 0)
                c += HexDirections.Offset(dir);
            target = c;
            bool open = true;
            for (int dx = -8; dx <= 8 && open; dx++)
                for (int dy = -8; dy <= 8 && open; dy++)
                {
                    var t = c + new HexCoord(dx, dy);
                    if (!world.Map.Contains(t) || HexCoord.Distance(c, t) > 8) continue;
                    var terrain = world.Map[t];
                    open = terrain is Terrain.Grass or Terrain.Steppe
                        or Terrain.Savanna or Terrain.Meadow;
                }
            if (open) break;
        }
        world.Step([PlayerCommand.MoveSoldiers(0, 9001, Settlers(), target)]);
        for (int t = 0; t < 1260; t++) world.Step();
        GD.Print($"Pioneers {string.Join(", ", Settlers())} pushing the border out round {target.X},{target.Y}");
    }

    /// <summary>
    /// Places one small and one large tower at the first spot, ring by ring from 12 to 18, whose
    /// whole footprint is on player 0's land. It then puts twelve soldiers at (i % 4 - 2, 3 + i /
    /// 4) from the start, five swordsmen then bowmen, so i = 5 sits at (-1, 4), and runs 1260
    /// steps.
    /// </summary>
    static void SetUpTowers(Scenario scenario)
    {
        var world = scenario.World;
        var start = scenario.StartTiles[0];

        // A small and a large tower where a player could place them, on the
        // player's own land.
        int id = 0;
        foreach (var type in new[] { BuildingType.SmallTower, BuildingType.LargeTower })
        {
            bool placed = false;
            // Each ring scans the full square of side 2 * ring + 1 and keeps only tiles exactly
            // ring away, so tiles of a ring are tried in row order, top to bottom, left to right.
            for (int ring = 12; ring <= 18 && !placed; ring++)
                foreach (var t in Enumerable.Range(-ring, 2 * ring + 1)
                    .SelectMany(dy => Enumerable.Range(-ring, 2 * ring + 1)
                        .Select(dx => start + new HexCoord(dx, dy))))
                {
                    if (HexCoord.Distance(start, t) != ring || !world.Map.Contains(t)) continue;
                    if (!BuildingRules.Footprint(type, world.FactionOf(0), t, 0)
                        .All(h => world.OwnerOf(h) == 0)) continue;
                    if (!world.TryPlaceBuilding(0, type, t, out id)) continue;
                    placed = true;
                    GD.Print($"{type} at {t.X - start.X},{t.Y - start.Y} from the start");
                    break;
                }
        }

        // A dozen men beside the start.
        for (int i = 0; i < 12; i++)
            world.SpawnSoldier(0, i < 5 ? SettlerKind.Swordsman : SettlerKind.Bowman, 1,
                start + new HexCoord(i % 4 - 2, 3 + i / 4));

        for (int t = 0; t < 1260; t++) world.Step();
    }

    /// <summary>
    /// Uses the same ring search as the towers, from 9 to 16, for three workshops, then stocks ore,
    /// coal, planks and stone and runs 840 steps.
    /// </summary>
    static void SetUpWork(Scenario scenario)
    {
        var world = scenario.World;
        var start = scenario.StartTiles[0];
        // Three workshops, on the player's own land near the start.
        int id = 0;
        foreach (var type in new[] { BuildingType.Toolsmith, BuildingType.Weaponsmith, BuildingType.IronSmelter })
        {
            bool placed = false;
            for (int ring = 9; ring <= 16 && !placed; ring++)
                foreach (var t in Enumerable.Range(-ring, 2 * ring + 1)
                    .SelectMany(dy => Enumerable.Range(-ring, 2 * ring + 1)
                        .Select(dx => start + new HexCoord(dx, dy))))
                {
                    if (HexCoord.Distance(start, t) != ring || !world.Map.Contains(t)) continue;
                    if (!BuildingRules.Footprint(type, world.FactionOf(0), t, 0)
                        .All(h => world.OwnerOf(h) == 0)) continue;
                    if (!world.TryPlaceBuilding(0, type, t, out id)) continue;
                    placed = true;
                    GD.Print($"{type} at {t.X},{t.Y}");
                    break;
                }
        }
        // Materials for them, in the store.
        foreach (var (g, n) in new[] { (Good.IronOre, 30), (Good.Coal, 40), (Good.Plank, 20), (Good.Stone, 20) })
            world.AddStock(0, g, n);
        // Automatic orders are turned on for the toolsmith and weaponsmith only, not the smelter.
        world.Step([PlayerCommand.SetOrderMode(0, 9100, BuildingType.Toolsmith, auto: true),
                    PlayerCommand.SetOrderMode(0, 9101, BuildingType.Weaponsmith, auto: true)]);
        for (int t = 0; t < 840; t++) world.Step();
    }

    /// <summary>
    /// Takes the water region holding tile (0, 0) as the sea and lists every tile in it. The boats
    /// start from the sea tile nearest player 0's start and sail to one 40 to 70 tiles from there;
    /// ties break on Y then X so the choice repeats on the same map.
    /// </summary>
    static void SetUpBoats(Scenario scenario)
    {
        var world = scenario.World;
        var water = new WaterRegions(world.Map);
        var sea = water.RegionOf(new HexCoord(0, 0));
        var coasts = Enumerable.Range(0, world.Map.TileCount).Select(world.Map.CoordOf)
            .Where(t => water.RegionOf(t) == sea).ToList();
        var start = scenario.StartTiles[0];
        HexCoord near = coasts.MinBy(t => (HexCoord.Distance(start, t), t.Y, t.X));
        HexCoord far = coasts.Where(t => HexCoord.Distance(near, t) is > 40 and < 70)
            .MinBy(t => (HexCoord.Distance(start, t), t.Y, t.X));
        int galley = world.SpawnBoat(0, SettlerKind.Ferry,
            near);
        int merchant = world.SpawnBoat(0, SettlerKind.CargoBoat, coasts.First(t => HexCoord.Distance(near, t) == 4));
        world.Sail(galley, far);
        world.Sail(merchant, far + new HexCoord(3, 0));
        // An armed warship near the route, and a rival's merchantman further off.
        var warLie = coasts.Where(t => HexCoord.Distance(near, t) == 8).MinBy(t => (t.Y, t.X));
        int warship = world.SpawnBoat(0, SettlerKind.Warship, warLie);
        world.Arm(warship, 12);
        // A rival boat only with a second player, on a tile 7 from the warship and more than 10
        // from the start point; the nullable cast makes the search yield null rather than a real
        // coordinate when none fits.
        if (world.PlayerCount > 1)
        {
            var rival = coasts.Where(t => HexCoord.Distance(warLie, t) == 7
                                          && HexCoord.Distance(near, t) > 10)
                .Cast<HexCoord?>().FirstOrDefault();
            if (rival is { } r) world.SpawnBoat(1, SettlerKind.CargoBoat, r);
        }
        GD.Print($"Warship at {warLie.X},{warLie.Y}");
        for (int t = 0; t < 56; t++) world.Step();

        // A dock on granted land, the nearest whose berth lies on the same sea.
        world.GrantLand(0, start, 70);
        int id = 0;
        foreach (var t in Enumerable.Range(0, world.Map.TileCount).Select(world.Map.CoordOf)
                     .Where(t => HexCoord.Distance(start, t) <= 70
                         && DockRules.Berth(world.Map, t, Faction.Forest, 0) is { } b
                         && water.RegionOf(b) == sea
                         && world.Map[t] is not Terrain.Water)
                     .OrderBy(t => HexCoord.Distance(start, t)).ThenBy(t => t.Y).ThenBy(t => t.X))
            if (world.TryPlaceBuilding(0, BuildingType.Dock, t, out id))
            {
                world.Step([new PlayerCommand(0, 900, CommandKind.BuildBoat, t, BuildingType.Dock, (int)SettlerKind.Ferry)]);
                GD.Print($"Dock at {t.X},{t.Y}, berth {world.Buildings[id].Berth.X},{world.Buildings[id].Berth.Y}");
                break;
            }
        GD.Print($"Boats from {near.X},{near.Y} to {far.X},{far.Y}");
    }

    /// <summary>
    /// Places a hunter's hut at the first ring tile from 9 to 16 whose footprint is owned by player
    /// 0, or anywhere in a sandbox. If no hut is placed, no herd is added and no steps run.
    /// </summary>
    static void SetUpHunt(Scenario scenario)
    {
        var world = scenario.World;
        var start = scenario.StartTiles[0];

        // A hunter's hut near the start, and a herd of deer nine tiles off to its side.
        int id = 0;
        for (int ring = 9; ring <= 16; ring++)
            foreach (var t in Enumerable.Range(-ring, 2 * ring + 1)
                .SelectMany(dy => Enumerable.Range(-ring, 2 * ring + 1).Select(dx => start + new HexCoord(dx, dy))))
            {
                if (HexCoord.Distance(start, t) != ring || !world.Map.Contains(t)) continue;
                if (!BuildingRules.Footprint(BuildingType.HunterHut, world.FactionOf(0), t, 0)
                    .All(h => world.OwnerOf(h) == 0 || world.Sandbox)) continue;
                if (!world.TryPlaceBuilding(0, BuildingType.HunterHut, t, out id)) continue;
                // The herd goes 9 tiles further out on the side away from the start; while AddHerd
                // reports failure with a negative result it moves one tile down, for at most six
                // tries.
                var far = t + new HexCoord(t.X >= start.X ? 9 : -9, 0);
                for (int d = 0; d < 6 && world.AddHerd(far, 6, Beast.Deer) < 0; far += new HexCoord(0, 1), d++) {}
                GD.Print($"HunterHut at {t.X},{t.Y}, herd at {far.X},{far.Y}");
                for (int i = 0; i < 420; i++) world.Step();
                return;
            }
    }

    /// <summary>
    /// Puts a trade post as close as rings 5 to 10 allow to each of the first two starts, with the
    /// footprint on that player's land. Only player 0's post id is kept, for the expansions, stock
    /// and guards.
    /// </summary>
    static void SetUpTrade(Scenario scenario)
    {
        var world = scenario.World;

        // A trade post for each of the first two players, as near the start as there is room for one.
        int post = -1;
        for (int player = 0; player < 2; player++)
        {
            var start = scenario.StartTiles[player];
            bool done = false;
            for (int ring = 5; ring <= 10 && !done; ring++)
                for (int dy = -ring; dy <= ring && !done; dy++)
                    for (int dx = -ring; dx <= ring && !done; dx++)
                    {
                        var t = start + new HexCoord(dx, dy);
                        int id = -1;
                        // The && chain tries TryPlaceBuilding only once distance, map and
                        // ownership all pass, so no placement is tried off the ring.
                        done = HexCoord.Distance(start, t) == ring && world.Map.Contains(t)
                            && BuildingRules.Footprint(BuildingType.TradePost, world.FactionOf(player), t, 0)
                                .All(h => world.OwnerOf(h) == player)
                            && world.TryPlaceBuilding(player, BuildingType.TradePost, t, out id);
                        if (done && player == 0) post = id;
                        if (done) GD.Print($"Trade post for player {player} at {t.X},{t.Y} ({dx},{dy} from its start)");
                    }
        }
        if (post >= 0)
        {
            // Its expansions, goods to trade, and guards.
            world.AddExpansion(post, BuildingType.Storehouse);
            world.AddExpansion(post, BuildingType.Stables);
            world.AddStock(0, Good.Sword, 1);
            world.AddStock(0, Good.Bow, 1);
            world.AddStock(0, Good.Log, 80);
            world.Step([PlayerCommand.SetGuards(0, 1, world.Buildings[post].Tile, 2)]);
        }

        // Peace is proposed and answered in separate steps, so the answer comes after the
        // proposal.
        if (world.RelationOf(0, 1) != Relation.Peace)
        {
            world.Step([PlayerCommand.ProposeDiplomacy(0, 1, 1, Relation.Peace)]);
            world.Step([PlayerCommand.AnswerDiplomacy(1, 1, 0, accept: true)]);
        }

        // One side's offer, taken by the other — through the very command a client sends.
        world.Step([PlayerCommand.OfferSwap(0, 2, 1, Good.Log, 8, Good.Bread, 4)]);
        world.Step([
            PlayerCommand.AcceptOffer(1, 3, world.Agreements[^1].Id),
            // ...and one proposed by the other side, so both directions are on show.
            PlayerCommand.OfferSwap(1, 4, 0, Good.Bread, 6, Good.Meat, 2),
            // ...and one more from the other side.
            PlayerCommand.OfferSwap(1, 5, receiver: TradeRules.AnyPlayer, Good.Coal, 4, Good.Stone, 2)]);
    }

    /// <summary>
    /// Commas separate the two companies; anything after the second is ignored. Digits build a
    /// count, and each letter spawns that many of its unit, at least one, then resets the count;
    /// trailing digits with no letter do nothing. For example "3s2B" gives three swordsmen at
    /// strength 1 and two bowmen at 5. An unknown letter throws.
    /// </summary>
    static void SpawnArmies(World world, string armies)
    {
        // Two companies, one either side of the middle. Each is a list of counts
        // and unit letters; an upper-case letter makes a stronger unit.
        var map = world.Map;
        var middle = map.Middle;
        var seats = armies.Split(',');
        for (int player = 0; player < 2 && player < seats.Length; player++)
        {
            int index = 0, count = 0;
            foreach (char c in seats[player])
            {
                if (char.IsDigit(c)) { count = count * 10 + (c - '0'); continue; }
                var kind = char.ToLowerInvariant(c) switch
                {
                    's' => SettlerKind.Swordsman, 'b' => SettlerKind.Bowman,
                    't' => SettlerKind.Trapper, 'h' => SettlerKind.HorseArcher,
                    'n' => SettlerKind.NaphthaThrower,
                    _ => throw new ArgumentException($"Unknown unit '{c}' in --skirmish {armies}.")
                };
                // index carries on across letters within one company, so ranks keep filling. Rows
                // sit at -3, -1, 1 and 3, and each four units move one file out from 2; index 5 is
                // row -1, file 3, putting player 0 at middle + (-3, -1). Blocked or off-map spots
                // are skipped but still use an index.
                for (int k = 0; k < Math.Max(1, count); k++, index++)
                {
                    // Step the ranks out so a company is not one column.
                    var row = new HexCoord(0, index % 4 * 2 - 3);
                    var file = new HexCoord(2 + index / 4, 0);
                    var at = middle + (player == 0 ? row - file : row + file);
                    if (map.Contains(at) && TerrainRules.IsPassable(map[at]))
                        world.SpawnSoldier(player, kind, char.IsUpper(c) ? 5 : 1, at);
                }
                count = 0;
            }
        }
    }

    public static Session Remote(string address, string name, AutoBuild autoBuild,
        bool spectate = false, string? pin = null)
    {
        // ws:// or wss:// connects over WebSocket; a pin, when given, pins the
        // server's certificate.
        Func<IClientTransport> make;
        if (address.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
            || address.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new UriBuilder(address);
            // An address with no path connects to /play.
            if (uri.Path is "" or "/") uri.Path = "/play";
            var options = new WebSocketClientOptions
            {
                PinnedCertificateSha256 = string.IsNullOrWhiteSpace(pin) ? null : pin,
            };
            make = () => new WebSocketClient(uri.Uri, options);
        }
        else if (spectate)
        {
            var (host, port) = ParseAddress(address);
            make = () => new LiteNetClient(host, port);
        }
        else
        {
            // A player joins through the mesh, ready to take over as host if the host leaves.
            var (host, port) = ParseAddress(address);
            var mesh = new MeshNode(0);
            var joined = new Migration(
                mesh, name, log: m => GD.Print($"[migration] {m}"));
            // The host name is resolved here, before joining, and that lookup blocks.
            joined.Join(Resolve(host, port));
            return new Session(joined.Client, null, autoBuild, joined, mesh);
        }
        return new Session(new GameClient(make, name,
            spectate ? ClientRole.Spectator : ClientRole.Player,
            new ReconnectPolicy(500, 8000, int.MaxValue)), null,
            spectate ? default : autoBuild);
    }

    /// <summary>Host and port out of an address. An IPv4 host may give a port after a ':'; IPv6 is left bare or in brackets.</summary>
    public static (string Host, int Port) ParseAddress(string text)
    {
        text = text.Trim();

        // host:port — after the last colon, and only if nothing else carries one.
        int colon = text.LastIndexOf(':');
        // colon > 0 requires some text before the colon, so ":9000" falls through and is returned
        // whole with port 7777.
        if (colon > 0 && text.IndexOf(':') == colon
            && int.TryParse(text[(colon + 1)..], out var p))
            return (text[..colon], p);

        // [host]:port.
        if (text.StartsWith('['))
        {
            int close = text.LastIndexOf("]:", StringComparison.Ordinal);
            if (close > 0 && int.TryParse(text[(close + 2)..], out p))
                return (text[1..close], p);
        }
        if (text.Length == 0) throw new FormatException("Enter the host's address.");
        return (text, 7777);
    }

    /// <summary>
    /// Serves a saved game to a single spectator named Viewer, with no auto-build.
    /// </summary>
    public static Session Replay(string path)
    {
        var replay = Settlings.Sim.Replays.Replay.Load(path);
        var host = new LocalServer(t => new GameServer(new ReplayPlayer(replay), t));
        var session = new Session(host.Connect("Viewer", ClientRole.Spectator), host,
            default);
        host.Start();
        return session;
    }

    /// <summary>Whether auto-building still has work to do.</summary>
    public bool AutoBuilding => _autoBuild is { Done: false };

    /// <summary>Once a frame: what has arrived, and the automatic jobs.</summary>
    public void Update() => PollLocal();

    /// <summary>
    /// With a migration, its Update drives the client; otherwise the client is polled here. The bot
    /// runs after, on what has just arrived.
    /// </summary>
    void PollLocal()
    {
        if (Migration is not null) Migration.Update();
        else Local.Poll();
        _autoBuild?.Update();
    }

    /// <summary>
    /// The link and router are disposed on the thread pool without waiting, so Dispose does not
    /// block on them. With a migration, it owns the client and the server; otherwise the client
    /// goes first, then the fixed host. The mesh goes last.
    /// </summary>
    public void Dispose()
    {
        if (_link is { } link) Task.Run(link.Dispose);
        _link = null;
        if (Router is { } router) Task.Run(router.Dispose);
        Router = null;
        if (Migration is not null)
            Migration.Dispose();
        else
        {
            Local.Dispose();
            _fixedHost?.Dispose();
        }
        _mesh?.Dispose();
    }

    /// <summary>
    /// default(AutoBuild) has Chains 0 and also CarriersPerChain 0, not 4.
    /// </summary>
    public readonly record struct AutoBuild(int Chains, int CarriersPerChain = 4);

    /// <summary>Resolve a host name, preferring IPv4.</summary>
    static IPEndPoint Resolve(string host, int port)
    {
        // A literal address skips DNS. Otherwise the first IPv4 address is used, else the first of
        // any family, and an empty answer throws.
        if (IPAddress.TryParse(host, out var literal)) return new IPEndPoint(literal, port);
        var all = Dns.GetHostAddresses(host);
        if (all.Length == 0) throw new FormatException($"Can't find {host}.");
        return new IPEndPoint(all.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            ?? all[0], port);
    }
}
