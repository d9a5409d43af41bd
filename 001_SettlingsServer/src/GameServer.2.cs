using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Settlings.Protocol;
using Settlings.Server.Interest;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Sim;
using Settlings.Sim.Replays;
using Settlings.Transport;

namespace Settlings.Server;

/// <summary>
/// The authoritative side: owns the simulation, admits clients, and broadcasts each one a
/// per-player snapshot.
/// </summary>
public sealed class GameServer : IServerTransportHandler
{
    private const ushort CurrentProtocolVersion = 43;
    private const int CloseGraceTicks = 2;
    /// <summary>
    /// One MiB per shadow message during a join.
    /// </summary>
    private const long ShadowJoinChunk = 1024 * 1024;

    private readonly IServerTransport _transport;
    private readonly ServerOptions _options;
    private readonly VisionMap _vision;
    private readonly Session?[] _sessionByPlayer;
    private readonly ulong[] _resumeTokens;
    private readonly IReadOnlyList<HexCoord> _startTiles;
    private readonly ReplayRecorder? _recorder;
    private readonly ReplayPlayer? _replay;
    private readonly ShadowFeed? _shadows;
    private long _shadowSent;

    private readonly SortedDictionary<int, Session> _sessions = [];
    private readonly Dictionary<string, int> _playerByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<PlayerCommand> _commands = [];
    private readonly ProtocolWriter _writer = new(64 * 1024);

    public GameServer(Scenario scenario, IServerTransport transport, ServerOptions? options = null,
        ReplayRecorder? recorder = null, ShadowFeed? shadows = null)
    {
        World = scenario.World;
        _recorder = recorder;
        _shadows = shadows;
        // A feed that already holds history counts as already sent. Joiners receive it through
        // SendJoin and not through the per-tick range.
        _shadowSent = shadows?.Length ?? 0;
        _startTiles = scenario.StartTiles;
        _transport = transport;
        _options = options ?? new ServerOptions();
        _vision = new VisionMap(World);
        _sessionByPlayer = new Session[World.PlayerCount];
        _resumeTokens = new ulong[World.PlayerCount];
    }

    /// <summary>Serves a recorded match instead. The simulation is rebuilt from the file's
    /// beginning and stepped each tick; spectators stream it like any live match.</summary>
    public GameServer(ReplayPlayer replay, IServerTransport transport, ServerOptions? options = null)
        : this(replay.Scenario, transport, options)
    {
        _replay = replay;
    }

    public World World { get; }

    /// <summary>True when this server is playing back a recording rather than hosting a live game.</summary>
    public bool IsReplay => _replay is not null;

    /// <summary>True once a replay has reached its last tick.</summary>
    public bool ReplayFinished => _replay?.Finished ?? false;

    public VisionMap Vision => _vision;

    /// <summary>The authoritative shadow history, or null when the match doesn't keep one.</summary>
    public ShadowFeed? Shadows => _shadows;

    /// <summary>Called for notable events (joins, rejections, drops).</summary>
    public Action<string>? Log { get; set; }

    public int SessionCount => _sessions.Count;

    public int SpectatorCount => _sessions.Values.Count(s => s.Role == ClientRole.Spectator && s.State != SessionState.Closing);

    /// <summary>Total bytes handed to the transport, lifetime.</summary>
    public long BytesSent { get; private set; }

    /// <summary>Ticks spent simulating, as Stopwatch ticks.</summary>
    public long StepTime { get; private set; }

    /// <summary>Ticks spent updating vision, as Stopwatch ticks.</summary>
    public long VisionTime { get; private set; }

    /// <summary>Ticks spent building and diffing snapshot frames, as Stopwatch ticks.</summary>
    public long FrameTime { get; private set; }

    /// <summary>Every player that has ever been seated, connected or not, in player order.</summary>
    public IEnumerable<(int Player, string Name, bool Connected)> Players =>
        _playerByName.Select(p => (p.Value, p.Key, _sessionByPlayer[p.Value] is not null))
            .OrderBy(p => p.Item1);

    /// <summary>
    /// Reserves a seat for a player the host sits down itself, so a remote one can't claim it
    /// while it is still empty. Call before the first <see cref="Tick"/>.
    /// </summary>
    public void Reserve(int player, string name)
    {
        // This check is by seat only. Reserving a name that is already on the roster moves that
        // name to the new seat.
        if (_playerByName.ContainsValue(player))
        {
            throw new InvalidOperationException($"Player {player} is already taken.");
        }
        _playerByName[name] = player;
    }

    /// <summary>
    /// Advances the server one simulation tick: commands land first, then the simulation (or
    /// the replay) advances and vision is updated, and snapshots go out only for ticks that
    /// stepped, so a finished replay's traffic stops with its motion.
    /// </summary>
    public void Tick()
    {
        foreach (Session s in _sessions.Values)
        {
            s.CommandsThisTick = 0;
        }

        // Polling can queue commands, admit sessions or close them, so it has to happen before the
        // step that consumes _commands.
        _transport.Poll(this);

        bool stepped = true;
        if (_replay is not null)
        {
            if (_replay.Finished)
            {
                stepped = false;
            }
            else
            {
                _replay.Step();
            }
        }
        else
        {
            Span<PlayerCommand> pending = CollectionsMarshal.AsSpan(_commands);
            // The recorders see the same pending commands and world state both before and after
            // the step. Keep them bracketing World.Step.
            _recorder?.BeforeStep(World, pending);
            _shadows?.Recorder.BeforeStep(World, pending);

            long simStart = Stopwatch.GetTimestamp();
            World.Step(pending);
            StepTime += Stopwatch.GetTimestamp() - simStart;

            _recorder?.AfterStep(World);
            _shadows?.Recorder.AfterStep(World);
        }
        // Commands are cleared even in a replay, where they are never stepped.
        _commands.Clear();

        // A finished replay leaves vision untouched and sends no frames. Joiners still get their
        // welcome.
        if (stepped)
        {
            long visionStart = Stopwatch.GetTimestamp();
            _vision.Update();
            VisionTime += Stopwatch.GetTimestamp() - visionStart;
        }

        // Return traffic, so each client can tell its optimistic build from one that lost.
        // Addressed to players, replies to spectators have nothing to confirm.
        foreach (CommandResult result in World.CommandResults)
        {
            Session? session = _sessionByPlayer[result.Player];
            if (session is not null && session.State == SessionState.InGame)
            {
                Send(session, new CommandResultMessage(result.Sequence, result.Outcome));
            }
        }

        // This tick's new shadow bytes are the range from the previous high-water mark to the
        // feed's current length. Every InGame session gets that same range. Move the mark only
        // here, once per tick.
        long shadowFrom = _shadowSent;
        if (_shadows is not null)
        {
            _shadowSent = _shadows.Length;
        }

        // Enumerate a copy, so closing and disconnecting don't disturb the sessions being enumerated.
        foreach (Session session in _sessions.Values.ToList())
        {
            switch (session.State)
            {
                case SessionState.Joining:
                    SendJoin(session);
                    break;
                case SessionState.InGame when stepped:
                    // History before the snapshot that assumes it: this tick's new shadow transactions.
                    if (session.ShadowFrom >= 0)
                    {
                        SendShadow(session, shadowFrom, _shadowSent, World.Tick);
                    }

                    long frameStart = Stopwatch.GetTimestamp();
                    _writer.Clear();
                    session.View.WriteFrame(_writer);
                    SendWritten(session);
                    FrameTime += Stopwatch.GetTimestamp() - frameStart;

                    // The backlog is read after this tick's frame is queued, so the frame itself
                    // counts toward MaxBacklog.
                    int backlog = _transport.Backlog(session.Connection);
                    if (backlog > _options.MaxBacklog)
                    {
                        Drop(session, $"too far behind (backlog {backlog})");
                    }
                    break;
                case SessionState.Closing:
                    // The transport's send queue is what makes a notice survive a close; give it
                    // a couple of ticks before pulling the connection out from under it.
                    if (World.Tick >= session.CloseAtTick)
                    {
                        _transport.Disconnect(session.Connection);
                    }
                    break;
            }
        }
    }

    /// <summary>Drops a seated player, as the host asked.</summary>
    public bool Kick(string playerName)
    {
        // An unknown name, or a seat with no connected session, returns false without any effect.
        if (!_playerByName.TryGetValue(playerName, out int player) || _sessionByPlayer[player] is not { } session)
        {
            return false;
        }
        Drop(session, "kicked");
        return true;
    }

    void IServerTransportHandler.OnConnected(int connection) =>
        _sessions[connection] = new Session(connection);

    void IServerTransportHandler.OnDisconnected(int connection)
    {
        if (!_sessions.Remove(connection, out Session? session))
        {
            return;
        }
        // The seat is cleared only if it still points at this session. A resumed player's new
        // session must survive the old connection's disconnect.
        if (session.Player >= 0 && _sessionByPlayer[session.Player] == session)
        {
            _sessionByPlayer[session.Player] = null;
            Log?.Invoke($"Player {session.Player} ({session.Name}) disconnected.");
        }
    }

    void IServerTransportHandler.OnMessage(int connection, ReadOnlySpan<byte> data)
    {
        // Once a session is Closing, its late messages are ignored rather than dropped again,
        // which would reset CloseAtTick.
        if (!_sessions.TryGetValue(connection, out Session? session) || session.State == SessionState.Closing)
        {
            return;
        }

        ClientMessage message;
        try
        {
            message = ProtocolCodec.ReadClient(data);
        }
        catch (ProtocolException ex)
        {
            Drop(session, "malformed message: " + ex.Message);
            return;
        }

        switch (message)
        {
            // A second Hello, or a Hello after admission, falls to the default case and drops the
            // session.
            case HelloMessage hello when session.State == SessionState.AwaitingHello:
                Admit(session, hello);
                break;
            // A spectator that sends a command is dropped whatever its state, and this check comes
            // before the InGame case.
            case CommandMessage command when session.Role == ClientRole.Spectator:
                Drop(session, "command from a spectator");
                break;
            case CommandMessage command when session.State == SessionState.InGame:
                // Commands past the per-tick limit are answered with CommandLimit rather than
                // dropped, so the client can retire its optimistic build. The count resets at the
                // start of each Tick.
                if (session.CommandsThisTick >= _options.MaxCommandsPerTick)
                {
                    Send(session, new CommandResultMessage(command.Sequence, CommandOutcome.CommandLimit));
                    break;
                }
                session.CommandsThisTick++;
                _commands.Add(new PlayerCommand(
                    session.Player, command.Sequence, command.Kind, command.Tile, command.BuildingType, command.Count, command.Ids));
                break;
            default:
                Drop(session, $"unexpected {message.GetType().Name} while {session.State}");
                break;
        }
    }

    private void Admit(Session session, HelloMessage hello)
    {
        if (hello.ProtocolVersion != CurrentProtocolVersion)
        {
            Reject(session, RejectReason.ProtocolMismatch);
            return;
        }
        string name = hello.PlayerName.Trim();
        // Length is checked after trimming. Any control character anywhere in the name rejects it.
        if (name.Length == 0 || name.Length > _options.MaxNameLength || name.Any(char.IsControl))
        {
            Reject(session, RejectReason.InvalidName);
            return;
        }
        // A name already on the roster belongs to its seat, connected or not; a remote client
        // takes it back only with the token issued at that seat's Welcome. Seats the host
        // reserved have no token yet, so they stay for the host to fill.
        if (hello.Role != ClientRole.Spectator && _replay is null
            && _playerByName.TryGetValue(name, out int seated)
            && (hello.ResumeToken == 0 || hello.ResumeToken != _resumeTokens[seated]))
        {
            Reject(session, RejectReason.DuplicateName);
            return;
        }

        Seat(session, name, hello.Role, hello.ResumeToken, hello.ShadowFrom);
    }

    internal void Adopt(int connection, string name, ClientRole role, long shadowFrom = -1)
    {
        var session = new Session(connection);
        _sessions[connection] = session;
        Seat(session, name, role, 0, shadowFrom);
    }

    private void Seat(Session session, string name, ClientRole role, ulong resumeToken, long shadowFrom)
    {
        // A replay has no seats to take, so everyone joins it as a spectator, player asks included.
        if (role == ClientRole.Spectator || _replay is not null)
        {
            // The count excludes Closing sessions. Joiners not yet InGame do count.
            if (SpectatorCount >= _options.MaxSpectators)
            {
                Reject(session, RejectReason.SpectatorsFull);
                return;
            }
            session.Role = ClientRole.Spectator;
            session.Name = name;
            session.State = SessionState.Joining;
            Log?.Invoke($"Spectator {name} joined on connection {session.Connection}.");
            return;
        }

        if (_playerByName.TryGetValue(name, out int seated))
        {
            // A name belongs to its seat for the match, so a second claim on a name someone is
            // already playing is that player coming back on a new connection. Only the token
            // issued at their Welcome proves it is them.
            if (_sessionByPlayer[seated] is { } previous)
            {
                if (resumeToken == 0 || resumeToken != _resumeTokens[seated])
                {
                    Reject(session, RejectReason.DuplicateName);
                    return;
                }
                // Close the old connection's seat cleanly before it can come back to life.
                Log?.Invoke($"Player {seated} ({name}) resumed on connection {session.Connection}, replacing {previous.Connection}.");
                // Closing the previous session clears its seat before this one takes it. Its later
                // OnDisconnected then finds a different session in the seat and leaves the seat
                // alone.
                Close(previous);
            }
        }
        else
        {
            // The first index that no roster name maps to is free, and that includes seats the
            // host reserved. A name that has left keeps its seat for the match, so seats are never
            // recycled.
            int free = Enumerable.Range(0, World.PlayerCount).FirstOrDefault(p => !_playerByName.ContainsValue(p), -1);
            if (free < 0)
            {
                Reject(session, RejectReason.Full);
                return;
            }
            seated = free;
            _playerByName[name] = seated;
        }

        session.Player = seated;
        session.Name = name;
        session.State = SessionState.Joining;
        // Shadow history streams from the client's position, or from the start if it claims more
        // than exists; none when there's no feed or the client asked for none.
        session.ShadowFrom = _shadows is not null && shadowFrom >= 0
            ? shadowFrom <= _shadows.Length ? shadowFrom : 0
            : -1;

        _sessionByPlayer[seated] = session;
        // The token is issued once per seat and then kept, so a player who resumes can resume
        // again with the same token.
        if (_resumeTokens[seated] == 0)
        {
            _resumeTokens[seated] = NewToken();
        }
        _recorder?.PlayerJoined(World, seated, name);
        _shadows?.Recorder.PlayerJoined(World, seated, name);
        Log?.Invoke($"Player {seated} ({name}) joined on connection {session.Connection}.");
    }

    private void SendJoin(Session session)
    {
        bool spectator = session.Role == ClientRole.Spectator;

        // A joiner's shadow history goes first, whole, chunked to bound each message's size.
        if (session.ShadowFrom >= 0)
        {
            // The join stops at what earlier ticks have already streamed. Anything newer reaches
            // this session through the per-tick shadow send once it is InGame, so no range is sent
            // twice.
            long from = _shadowSent;
            for (long chunkStart = session.ShadowFrom; ; chunkStart += ShadowJoinChunk)
            {
                // Each chunk spans at most ShadowJoinChunk bytes and ends at the history sent as
                // of this tick, so 2.5 MiB of history from position 0 goes out as 1 MiB, 1 MiB and
                // 0.5 MiB. Only the last chunk carries the current tick; the others carry -1. When
                // the client is already caught up, a single empty chunk still goes out with the
                // tick.
                long to = Math.Min(from, chunkStart + ShadowJoinChunk);
                SendShadow(session, chunkStart, to, to == from ? World.Tick : -1);
                if (to == from)
                {
                    break;
                }
            }
        }

        // Spectators start at the map's middle and get player index -1 and token 0, so they can
        // never resume a seat.
        HexCoord start = spectator ? World.Map.Middle : _startTiles[session.Player];
        Send(session, new WelcomeMessage(
            CurrentProtocolVersion,
            spectator ? -1 : session.Player,
            World.PlayerCount,
            World.Map.Width,
            World.Map.Height,
            World.Tick,
            start,
            session.Role,
            spectator ? 0 : _resumeTokens[session.Player],
            World.Sandbox,
            World.Match,
            [.. Enumerable.Range(0, World.PlayerCount).Select(World.FactionOf)],
            World.Map.Shape));

        foreach (TerrainChunkMessage chunk in TerrainTransfer.Chunks(World.Map, _options.TerrainTilesPerChunk))
        {
            Send(session, chunk);
        }
        // The relief drapes the landscape the client just took; without it, the map renders flat.
        foreach (AltitudeChunkMessage chunk in TerrainTransfer.AltitudeChunks(World.Map, _options.TerrainTilesPerChunk))
        {
            Send(session, chunk);
        }
        foreach (FishChunkMessage chunk in TerrainTransfer.FishChunks(World.Map, _options.TerrainTilesPerChunk))
        {
            Send(session, chunk);
        }

        // The view is created only now, after the join's terrain has been queued. The per-tick
        // frame case relies on it being set by the time the state becomes InGame.
        session.View = new ClientView(World, _vision, spectator ? -1 : session.Player);

        _writer.Clear();
        session.View.WriteJoinFrame(_writer);
        SendWritten(session);

        session.State = SessionState.InGame;
    }

    private void SendShadow(Session session, long from, long to, int tick)
    {
        _writer.Clear();
        ProtocolCodec.WriteShadow(_writer, from, tick, _shadows!.Bytes(from, to));
        SendWritten(session);
    }

    /// <summary>A random nonzero token; zero is what an unclaimed seat is compared against.</summary>
    private static ulong NewToken()
    {
        Span<byte> bytes = stackalloc byte[8];
        ulong token;
        do
        {
            RandomNumberGenerator.Fill(bytes);
            token = BitConverter.ToUInt64(bytes);
        } while (token == 0);
        return token;
    }

    private void Reject(Session session, RejectReason reason)
    {
        Send(session, new HandshakeRejectedMessage(reason));
        Close(session);
        Log?.Invoke($"Rejected connection {session.Connection}: {reason}.");
    }

    private void Drop(Session session, string why)
    {
        Log?.Invoke($"Dropping connection {session.Connection}: {why}.");
        Close(session);
    }

    private void Close(Session session)
    {
        session.State = SessionState.Closing;
        session.CloseAtTick = World.Tick + CloseGraceTicks;
        // The roster keeps the name, so the player can take the seat back later.
        if (session.Player >= 0 && _sessionByPlayer[session.Player] == session)
        {
            _sessionByPlayer[session.Player] = null;
        }
    }

    private void Send(Session session, ServerMessage message)
    {
        _writer.Clear();
        ProtocolCodec.Write(_writer, message);
        SendWritten(session);
    }

    private void SendWritten(Session session)
    {
        // Every send shares the one writer. Whatever was written must be sent before the next
        // Clear.
        _transport.Send(session.Connection, _writer.WrittenSpan);
        BytesSent += _writer.Length;
        session.BytesSent += _writer.Length;
    }

    private enum SessionState
    {
        AwaitingHello,
        Joining,
        InGame,
        Closing,
    }

    private sealed class Session(int connection)
    {
        public int Connection { get; } = connection;
        public SessionState State { get; set; } = SessionState.AwaitingHello;
        public int Player { get; set; } = -1;
        public ClientRole Role { get; set; }
        public string Name { get; set; } = "";
        public ClientView? View { get; set; }
        public int CloseAtTick { get; set; }
        public long BytesSent { get; set; }
        public int CommandsThisTick { get; set; }

        /// <summary>Where to start streaming shadow history, or -1 for none.</summary>
        public long ShadowFrom { get; set; } = -1;
    }
}
