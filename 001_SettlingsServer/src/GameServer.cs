using System.Collections.Immutable;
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
/// The authoritative process: owns the <see cref="World"/>, accepts as many
/// players as the map holds, steps the simulation once per <see cref="Tick"/>,
/// and sends each of them only what they can see.
/// </summary>
public sealed class GameServer : IServerTransportHandler
{
    private readonly IServerTransport _transport;
    private readonly ServerOptions _options;
    private readonly VisionMap _vision;

    // One seat per player. Commands name their author, so spectators never get one.
    private readonly Session[] _sessionByPlayer;

    // Who may take each seat again, after a dropped connection.
    private readonly ulong[] _resumeTokens;

    /// <summary>
    /// Sorted, so sessions are served in connection order every tick.
    /// </summary>
    private readonly SortedDictionary<int, Session> _sessions = new();
    private readonly Dictionary<string, int> _playerByName = new(StringComparer.OrdinalIgnoreCase);

    // Filled while the transport delivers this tick's messages, then handed to
    // the simulation.
    private readonly List<PlayerCommand> _commands = new();

    private readonly ProtocolWriter _writer = new(1 << 16);

    // Where each seat starts, used to centre its view on join.
    private readonly IReadOnlyList<HexCoord> _startTiles;
    private readonly ReplayRecorder? _recorder;
    private readonly ReplayPlayer? _replay;
    private readonly ShadowFeed? _shadows;
    private long _shadowSent;

    public GameServer(Scenario scenario, IServerTransport transport, ServerOptions? options = null, ReplayRecorder? recorder = null, ShadowFeed? shadows = null)
    {
        World = scenario.World;
        _recorder = recorder;
        _shadows = shadows;
        // Bytes already in the feed when the server starts are never streamed per tick. A session
        // reaches them only through its ShadowFrom catch-up in SendJoin.
        _shadowSent = shadows?.Length ?? 0;
        _startTiles = scenario.StartTiles;
        _transport = transport;
        _options = options ?? new();
        _vision = new(World);
        // Both arrays are indexed by seat number, 0 to PlayerCount - 1.
        _sessionByPlayer = new Session[World.PlayerCount];
        _resumeTokens = new ulong[World.PlayerCount];
    }

    /// <summary>Plays back a recorded game, feeding its commands through the same path a live one uses.</summary>
    public GameServer(ReplayPlayer replay, IServerTransport transport, ServerOptions? options = null)
        : this(replay.Scenario, transport, options)
    {
        _replay = replay;
    }

    public World World { get; }

    /// <summary>Whether this server is playing back a recording instead of running a live game.</summary>
    public bool IsReplay => _replay is not null;

    public bool ReplayFinished => _replay?.Finished ?? false;

    public VisionMap Vision => _vision;

    /// <summary>The shadow feed mirrored to connections that ask for it, if any.</summary>
    public ShadowFeed? Shadows => _shadows;

    /// <summary>Where operational logging goes, if anywhere.</summary>
    public Action<string>? Log { get; set; }

    public int SessionCount => _sessions.Count;

    /// <summary>Bytes written toward players so far.</summary>
    public long BytesSent { get; private set; }

    /// <summary>Time spent stepping the world and computing vision, in stopwatch ticks.</summary>
    public long StepTime { get; private set; }
    public long VisionTime { get; private set; }

    /// <summary>Time spent composing and transmitting snapshots, in stopwatch ticks.</summary>
    public long FrameTime { get; private set; }

    /// <summary>Watchers currently following, to count against the seat limit.</summary>
    public int SpectatorCount =>
        _sessions.Values.Count(s => s.Role == ClientRole.Spectator && s.State != SessionState.Closing);

    /// <summary>
    /// Every seat in the game and whether a client currently holds it.
    /// </summary>
    public IEnumerable<(int Seat, string Name, bool Occupied)> Players =>
        _playerByName.Select(p => (p.Value, p.Key, _sessionByPlayer[p.Value] is not null)).OrderBy(p => p.Item1);

    /// <summary>One tick of authority: take in what clients said, step, send what they saw.</summary>
    public void Tick()
    {
        // Reset before Poll, since OnMessage counts commands while Poll delivers them.
        foreach (Session session in _sessions.Values)
        {
            session.CommandsThisTick = 0;
        }

        _transport.Poll(this);

        // The replay feeds until it runs out. After that the world stands still.
        bool fresh = true;
        if (_replay is not null)
        {
            if (_replay.Finished)
            {
                fresh = false;
            }
            else
            {
                _replay.Step();
            }
        }
        else
        {
            // The span views the list's storage, so nothing may add to _commands until the Clear
            // below. Poll has already delivered every message by this point.
            Span<PlayerCommand> commands = CollectionsMarshal.AsSpan(_commands);
            _recorder?.BeforeStep(World, commands);
            _shadows?.Recorder.BeforeStep(World, commands);

            long start = Stopwatch.GetTimestamp();
            World.Step(commands);
            StepTime += Stopwatch.GetTimestamp() - start;
            _recorder?.AfterStep(World);
            _shadows?.Recorder.AfterStep(World);
        }

        _commands.Clear();

        if (fresh)
        {
            long visionStart = Stopwatch.GetTimestamp();
            _vision.Update();
            VisionTime += Stopwatch.GetTimestamp() - visionStart;
        }

        // Answer commands first, so a result arrives no later than the tick that
        // carried the cause into effect.
        foreach (CommandResult result in World.CommandResults)
        {
            // Results for empty seats, or for sessions still joining, are dropped.
            Session? session = _sessionByPlayer[result.Player];
            if (session is { State: SessionState.InGame })
            {
                Send(session, new CommandResultMessage(result.Sequence, result.Outcome));
            }
        }

        // Every in-game session gets the same slice [shadowFrom, _shadowSent) this tick. With no
        // feed both offsets stay 0.
        long shadowFrom = _shadowSent;
        if (_shadows is not null)
        {
            _shadowSent = _shadows.Length;
        }

        // The loop runs over a copy, so it is unaffected if the dictionary changes while it runs.
        foreach (Session session in _sessions.Values.ToList())
        {
            switch (session.State)
            {
                case SessionState.Joining:
                    SendJoin(session);
                    break;
                case SessionState.InGame:
                    // Once a replay has run out nothing changes, so there is nothing new to send.
                    if (fresh)
                    {
                        if (session.ShadowFrom >= 0)
                        {
                            SendShadow(session, shadowFrom, _shadowSent, World.Tick);
                        }

                        long frameStart = Stopwatch.GetTimestamp();
                        // One writer serves every message. Each one is cleared, written and sent
                        // before the writer is used again.
                        _writer.Clear();
                        session.View.WriteFrame(_writer);
                        SendWritten(session);
                        FrameTime += Stopwatch.GetTimestamp() - frameStart;

                        // Checked after this tick's frame has been queued.
                        int backlog = _transport.Backlog(session.Connection);
                        if (backlog > _options.MaxBacklog)
                        {
                            Drop(session, $"too far behind (backlog {backlog})");
                        }
                    }

                    break;
                case SessionState.Closing:
                    if (World.Tick >= session.CloseAtTick)
                    {
                        _transport.Disconnect(session.Connection);
                    }

                    break;
            }
        }
    }

    /// <summary>Drops the connection holding a player's seat; false when nobody holds it.</summary>
    public bool Kick(string playerName)
    {
        if (!_playerByName.TryGetValue(playerName, out int player) || _sessionByPlayer[player] is not { } session)
        {
            return false;
        }

        Drop(session, "kicked");
        return true;
    }

    void IServerTransportHandler.OnConnected(int connection) => _sessions[connection] = new(connection);

    void IServerTransportHandler.OnDisconnected(int connection)
    {
        if (!_sessions.Remove(connection, out Session? session))
        {
            return;
        }

        // The seat stays claimed to the name until someone takes it on, so the
        // player is recognised again by who they are rather than by the socket
        // they arrived on, and cannot be locked out by their own departed connection.
        if (session.Player >= 0 && _sessionByPlayer[session.Player] == session)
        {
            _sessionByPlayer[session.Player] = null;
            Log?.Invoke($"Player {session.Player} ({session.Name}) disconnected.");
        }
    }

    void IServerTransportHandler.OnMessage(int connection, ReadOnlySpan<byte> data)
    {
        // A closing session ignores everything it receives.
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
            // A second hello falls through to default and drops the connection.
            case HelloMessage hello when session.State == SessionState.AwaitingHello:
                Admit(session, hello);
                break;

            // This case must stay ahead of the InGame one. Otherwise a spectator in game would
            // match it and queue a command under Player -1.
            case CommandMessage command when session.Role == ClientRole.Spectator:
                // Watching must be passive, whichever route produced the command.
                Drop(session, "command from a spectator");
                break;

            case CommandMessage command when session.State == SessionState.InGame:
                // The count rises even for commands over the limit, so every rejected one still
                // counts until the next Tick resets it.
                int commands = ++session.CommandsThisTick;
                if (commands > _options.MaxCommandsPerTick)
                {
                    // An over-limit command is answered at once and never reaches the simulation.
                    Send(session, new CommandResultMessage(command.Sequence, CommandOutcome.RateLimited));
                    break;
                }

                // The author is always the session's seat, never anything the client claims.
                _commands.Add(new(session.Player, command.Sequence, command.Kind, command.Tile, command.BuildingType, command.Count, command.Ids));
                break;

            // Lobby calls sent before the member heard that the match began (a second start while
            // the map is made) are left unanswered.
            case StartGameMessage or SetReadyMessage or SetSettingsMessage or SetFactionMessage:
                break;

            default:
                Drop(session, $"unexpected {message.GetType().Name} while {session.State}");
                break;
        }
    }

    private void Admit(Session session, HelloMessage hello)
    {
        // This must match the version sent in WelcomeMessage.
        if (hello.ProtocolVersion != ProtocolVersion.Current)
        {
            Reject(session, RejectReason.VersionMismatch);
            return;
        }

        // Length limits apply after trimming. Names match case-insensitively through
        // _playerByName.
        string name = hello.PlayerName.Trim();
        if (name.Length == 0 || name.Length > _options.MaxNameLength || name.Any(char.IsControl))
        {
            Reject(session, RejectReason.InvalidName);
            return;
        }

        Seat(session, name, hello.Role, hello.ResumeToken, hello.ShadowFrom);
    }

    /// <summary>Fixes a player's seat and name before anyone connects, in game order.</summary>
    public void Reserve(int player, string name)
    {
        // Reserving a seat that already has a name throws.
        if (_playerByName.ContainsValue(player))
        {
            throw new InvalidOperationException($"Player {player} is already taken.");
        }

        _playerByName[name] = player;
    }

    /// <summary>
    /// Seats a connection that was handed to us already open: the host's own
    /// client, talking to this server through an in-memory pipe instead of a socket.
    /// Served exactly as an external player would be, so local play is the same
    /// code path as a networked game.
    /// </summary>
    internal void Adopt(int connection, string name, ClientRole role, long shadowFrom = -1)
    {
        Session session = new(connection);
        _sessions[connection] = session;
        // Token 0 only passes Seat's check while the seat has never been handed out. This also
        // skips Admit's version and name checks.
        Seat(session, name, role, 0, shadowFrom);
    }

    /// <summary>The common end of every way of arriving: taking a seat.</summary>
    private void Seat(Session session, string name, ClientRole role, ulong resumeToken, long shadowFrom)
    {
        // During a replay, every arrival is seated as a spectator whatever role it asked for.
        if (role == ClientRole.Spectator || _replay is not null)
        {
            // A recorded game has nothing left to play, so whoever opens it can only ever watch.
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

        if (_playerByName.TryGetValue(name, out int player))
        {
            // Once the seat has been handed out, the name alone is no proof it is
            // theirs, whether or not a connection still holds it.
            if (_resumeTokens[player] != 0 && resumeToken != _resumeTokens[player])
            {
                Reject(session, RejectReason.NameInUse);
                return;
            }

            if (_sessionByPlayer[player] is { } held)
            {
                // They are the player answering their own name, from a forgotten
                // address or after a crash: the seat and everything it built are
                // theirs to take back, and the old connection is spent.
                Log?.Invoke($"Player {player} ({name}) resumed on connection {session.Connection}, replacing {held.Connection}.");
                // Close releases the seat. It is reassigned to the new session below.
                Close(held);
            }
        }
        else
        {
            // Picks the lowest seat not yet bound to a name. With 4 seats and 0 and 2 reserved,
            // this gives 1.
            int open = Enumerable.Range(0, World.PlayerCount).FirstOrDefault(p => !_playerByName.ContainsValue(p), -1);
            if (open >= 0)
            {
                player = open;
                _playerByName[name] = player;
            }
            else
            {
                Reject(session, RejectReason.ServerFull);
                return;
            }
        }

        session.Player = player;
        session.Name = name;
        session.State = SessionState.Joining;
        // ShadowFrom is -1 when there is no feed or none was asked for. An offset past the end
        // becomes 0.
        session.ShadowFrom = _shadows is not null && shadowFrom >= 0
            ? shadowFrom <= _shadows.Length ? shadowFrom : 0 // a future shadow is nonsense: resend it all
            : -1;
        _sessionByPlayer[player] = session;
        // A token is issued once per seat and kept across reconnects. NewToken never yields 0, so
        // 0 means the seat has not been handed out yet.
        if (_resumeTokens[player] == 0)
        {
            _resumeTokens[player] = NewToken();
        }

        // This is recorded on every seating, including resumes.
        _recorder?.PlayerJoined(World, player, name);
        _shadows?.Recorder.PlayerJoined(World, player, name);
        Log?.Invoke($"Player {player} ({name}) joined on connection {session.Connection}.");
    }

    private void SendJoin(Session session)
    {
        bool spectator = session.Role == ClientRole.Spectator;

        if (session.ShadowFrom >= 0)
        {
            // Cut the history into frames under the limit, the last of which
            // carries the current tick.
            long at = _shadowSent;
            // Slices are 1 << 20 = 1,048,576 bytes. From 0 with 2,500,000 bytes this gives [0,
            // 1048576), [1048576, 2097152), [2097152, 2500000), and only the last carries the
            // tick. If ShadowFrom equals at, one empty frame carries just the tick.
            for (long offset = session.ShadowFrom; ; offset += ProtocolLimits.MaxShadowBytes)
            {
                long to = Math.Min(at, offset + ProtocolLimits.MaxShadowBytes);
                SendShadow(session, offset, to, to == at ? World.Tick : -1);
                if (to == at)
                {
                    break;
                }
            }
        }

        // A spectator watches the whole board, so its chunks, its frame and its
        // centring all come from the middle of it rather than from a seat's tile.
        HexCoord start = spectator ? World.Map.Middle : _startTiles[session.Player];

        // Only a seated player receives its resume token. Spectators get 0.
        Send(session, new WelcomeMessage(
            ProtocolVersion.Current,
            spectator ? -1 : session.Player,
            World.PlayerCount,
            World.Map.Width,
            World.Map.Height,
            World.Tick,
            start,
            session.Role,
            spectator ? 0UL : _resumeTokens[session.Player],
            World.Sandbox,
            World.Match,
            Enumerable.Range(0, World.PlayerCount).Select(World.FactionOf).ToArray().ToImmutableArray(),
            World.Map.Shape));

        // Terrain, and the altitude that tints it, travel once: they never change
        // after generation, so snapshots stay small and the client builds its
        // world a single time.
        foreach (TerrainChunkMessage chunk in TerrainTransfer.Chunks(World.Map, _options.TerrainTilesPerChunk))
        {
            Send(session, chunk);
        }

        foreach (AltitudeChunkMessage chunk in TerrainTransfer.AltitudeChunks(World.Map, _options.TerrainTilesPerChunk))
        {
            Send(session, chunk);
        }

        foreach (FishChunkMessage chunk in TerrainTransfer.FishChunks(World.Map, _options.TerrainTilesPerChunk))
        {
            Send(session, chunk);
        }

        session.View = new(World, _vision, spectator ? -1 : session.Player);
        _writer.Clear();
        session.View.WriteJoinFrame(_writer);
        SendWritten(session);

        // Results and frames start from the next Tick, once the join frame has gone out.
        session.State = SessionState.InGame;
    }

    private void SendShadow(Session session, long from, long to, int tick)
    {
        _writer.Clear();
        ProtocolCodec.WriteShadow(_writer, from, tick, _shadows!.Bytes(from, to));
        SendWritten(session);
    }

    private static ulong NewToken()
    {
        Span<byte> bytes = stackalloc byte[8];
        ulong token;
        do
        {
            RandomNumberGenerator.Fill(bytes);
            // 0 is reserved to mean no token has been issued.
            token = BitConverter.ToUInt64(bytes);
        }
        while (token == 0);

        return token;
    }

    private void Reject(Session session, RejectReason reason)
    {
        // The rejection is sent before Close, and the connection stays open long enough to carry
        // it.
        Send(session, new HandshakeRejectedMessage(reason));
        Close(session);
        Log?.Invoke($"Rejected connection {session.Connection}: {reason}.");
    }

    private void Drop(Session session, string why)
    {
        Log?.Invoke($"Dropping connection {session.Connection}: {why}.");
        Close(session);
    }

    /// <summary>Stops interacting now; disconnects a couple of ticks from now so a rejection can be delivered.</summary>
    private void Close(Session session)
    {
        session.State = SessionState.Closing;
        // At tick 100 this disconnects in the first Tick where World.Tick has reached 102.
        session.CloseAtTick = World.Tick + 2;
        // Only clear the seat if this session still holds it. A newer session may already own it.
        if (session.Player >= 0 && _sessionByPlayer[session.Player] == session)
        {
            _sessionByPlayer[session.Player] = null;
        }
    }

    /// <summary>
    /// This overwrites the shared writer, so it must not run between another message's write and
    /// its send.
    /// </summary>
    private void Send(Session session, ServerMessage message)
    {
        _writer.Clear();
        ProtocolCodec.Write(_writer, message);
        SendWritten(session);
    }

    private void SendWritten(Session session)
    {
        _transport.Send(session.Connection, _writer.WrittenSpan);
        // This counts every message sent, rejections included.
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
        public SessionState State { get; set; }

        /// <summary>-1 until the handshake assigns one.</summary>
        public int Player { get; set; } = -1;

        public ClientRole Role { get; set; }
        public string Name { get; set; } = "";
        public ClientView? View { get; set; }
        public int CloseAtTick { get; set; }
        public long BytesSent { get; set; }

        /// <summary>Commands accepted from this connection during the current tick, for rate limiting.</summary>
        public int CommandsThisTick { get; set; }

        /// <summary>
        /// Where in the shadow stream this connection gets caught up from, or -1
        /// when it keeps none.
        /// </summary>
        public long ShadowFrom { get; set; } = -1;
    }
}
