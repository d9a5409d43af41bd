using System.Collections.Immutable;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;
using Settlings.Transport;

namespace Settlings.Client.Core;

/// <summary>
/// One server connection plus everything it's learned — who's here, the world as of the last handshake,
/// every command's fate and every delta since. Views poll the world and draw; commands are one call away.
/// </summary>
public sealed class GameClient : IClientTransportHandler, IDisposable
{
    /// <summary>
    /// One buffer serves every outgoing message; each send clears it first, so sends must not
    /// overlap.
    /// </summary>
    private readonly ProtocolWriter _writer = new(256);

    // Reconnecting needs to know how to dial again and how long to wait — and to forget the transport
    // that's gone. Null for a supplied transport: one connection, and a drop just ends the game.
    private readonly Func<IClientTransport>? _connect;
    /// <summary>
    /// Null means drops are never retried on a timer; Reconnect still works when a connect function
    /// exists.
    /// </summary>
    private readonly ReconnectPolicy? _policy;
    /// <summary>
    /// Milliseconds from an arbitrary start; only differences and comparisons with it matter.
    /// </summary>
    private readonly Func<long> _clockMs;
    private readonly string _playerName;
    private readonly ClientRole _role;

    private IClientTransport _transport;
    /// <summary>
    /// Zero until a welcome hands one out; a later welcome carrying zero keeps the previous token.
    /// </summary>
    private ulong _resumeToken;
    /// <summary>
    /// Counts retries since the last successful lobby or welcome; it caps retries and scales the
    /// backoff.
    /// </summary>
    private int _failedAttempts;
    private bool _disposed;

    // When the next dial is due; -1 while none is scheduled. Poll checks it.
    private long _reconnectAtMs = -1;

    /// <summary>
    /// The commands this client has sent, resolved and not yet resolved.
    /// See <see cref="CommandTracker"/> for the echo rule and why nothing is tracked after a drop.
    /// </summary>
    public CommandTracker Commands { get; } = new();

    /// <summary>A client on a transport it was handed — one connection, no reconnecting.</summary>
    public GameClient(
        IClientTransport transport, string playerName, ClientRole role = ClientRole.Player, IShadowSink? shadow = null)
    {
        _transport = transport;
        _playerName = playerName;
        _role = role;
        // A single-connection client never schedules a dial, so this clock is never read for
        // reconnecting.
        _clockMs = () => Environment.TickCount64;
        Shadow = shadow;
    }

    /// <summary>
    /// A client whose connection can be remade after a drop. With a <paramref name="reconnect"/> policy,
    /// drops are retried with growing delays. The connection is made on the calling thread.
    /// </summary>
    public GameClient(
        Func<IClientTransport> connect, string playerName, ClientRole role = ClientRole.Player,
        ReconnectPolicy? reconnect = null, Func<long>? clockMs = null, IShadowSink? shadow = null)
    {
        Shadow = shadow;
        _connect = connect;
        _policy = reconnect;
        _playerName = playerName;
        _role = role;
        // Any function returning a monotonic millisecond count works here.
        _clockMs = clockMs ?? (() => Environment.TickCount64);
        // Dialled last so every field is set before the connection exists; a throw here escapes
        // the constructor.
        _transport = connect();
    }

    /// <summary>The world as of the last welcome and every delta since; null before the first welcome.</summary>
    public ClientWorld? World { get; private set; }

    /// <summary>The table as it stands — who's in and faction choices while the match is still being set out.</summary>
    public LobbyStateMessage? Lobby { get; private set; }

    /// <summary>True once the lobby has seated you — the host is who may start.</summary>
    public bool IsHost
    {
        get
        {
            var lobby = Lobby;
            // A negative slot means not yet seated, which keeps an unseated client from matching a
            // negative host slot.
            return lobby is not null && lobby.YourSlot >= 0 && lobby.YourSlot == lobby.HostSlot;
        }
    }

    public void SetReady(bool ready) => SendMessage(new SetReadyMessage(ready));

    public void ChangeSettings(GameSettings settings) => SendMessage(new SetSettingsMessage(settings));

    public void ChooseFaction(Faction faction) => SendMessage(new SetFactionMessage(faction));

    public void StartGame() => SendMessage(new StartGameMessage());

    /// <summary>Where shadow frames go; null on a shadowless client.</summary>
    public IShadowSink? Shadow { get; }

    /// <summary>Why the server turned us away, if it did — nothing to recover from.</summary>
    public RejectReason? Rejected { get; private set; }

    /// <summary>True while the connection is down — short blips included. See <see cref="Reconnecting"/> for what the drop means.</summary>
    public bool Disconnected { get; private set; }

    /// <summary>
    /// The drop wasn't the end: a fresh connection is being made, either scheduled by the policy or asked
    /// for through <see cref="Reconnect"/>. Re-read it each time, not once: a failed attempt may or may not
    /// be followed by another.
    /// </summary>
    public bool Reconnecting { get; private set; }

    /// <summary>True once the client is done — rejected, failed, disposed, or dropped with no retry left.</summary>
    public bool Stopped => Rejected != null || ProtocolError != null || _disposed || (Disconnected && !Reconnecting);

    /// <summary>How many times this client has rejoined mid-match. Each is a fresh <see cref="ClientWorld"/>, never a repaired one.</summary>
    public int Rejoins { get; private set; }

    /// <summary>
    /// Set when a frame can't be read or breaks the protocol; once set the client is stopped and
    /// never retries.
    /// </summary>
    public string? ProtocolError { get; private set; }

    /// <summary>Bytes received across every connection this client has made — status only.</summary>
    public long BytesReceived { get; private set; }

    public long MessagesReceived { get; private set; }

    /// <summary>
    /// Before the first welcome the requested role decides; afterwards the world's own view of it
    /// does.
    /// </summary>
    public bool IsSpectator => World?.IsSpectator ?? _role == ClientRole.Spectator;

    /// <summary>
    /// A command this client sent has the server's verdict — outcome is <c>Accepted</c>, or why not.
    /// Fires on the polling thread; echoes can arrive several per frame, and ones for other players
    /// (or for commands this client no longer thinks it has pending) are never reported.
    /// </summary>
    public event Action<CommandMessage, CommandOutcome>? CommandResolved;

    /// <summary>
    /// The connection dropped with these commands never acknowledged — gone for good. See
    /// <see cref="CommandTracker.DropPending"/>.
    /// </summary>
    public event Action<IReadOnlyList<CommandMessage>>? CommandsLost;

    /// <summary>
    /// Drops the current connection and dials again at once. Pending commands are reported through
    /// <see cref="CommandsLost"/> first.
    /// </summary>
    public void Reconnect()
    {
        if (_connect is null)
        {
            // The client built on a supplied transport has no way to dial again.
            throw new InvalidOperationException("This client has a single connection.");
        }
        // A disposed client stays disposed.
        if (_disposed)
        {
            return;
        }
        // Drop pending commands before the transport goes, since their echoes could only come on
        // the old connection.
        var lost = Commands.DropPending();
        if (lost.Count > 0)
        {
            CommandsLost?.Invoke(lost);
        }
        Disconnected = true;
        Reconnecting = true;
        // A manual reconnect starts the backoff over and cancels any scheduled dial.
        _failedAttempts = 0;
        _reconnectAtMs = -1;
        var dead = _transport;
        // The new transport is made before the old one is disposed; if dialling throws, the old
        // one stays in place.
        _transport = _connect();
        dead.Dispose();
    }

    /// <summary>Call every frame. Everything the connection has to say arrives through here.</summary>
    public void Poll()
    {
        // A scheduled dial only fires from Poll, so a client that isn't polled never reconnects.
        if (_reconnectAtMs >= 0 && _clockMs() >= _reconnectAtMs)
        {
            _reconnectAtMs = -1;
            IClientTransport fresh;
            try
            {
                // Only OnDisconnected sets a due time, and only when a policy exists, which the
                // policy-taking constructor pairs with a connect function.
                fresh = _connect!();
            }
            catch (Exception)
            {
                // A failed dial counts as another drop: the policy decides whether to try again.
                ((IClientTransportHandler)this).OnDisconnected();
                return;
            }
            _transport.Dispose();
            _transport = fresh;
        }
        // Connect, disconnect and message callbacks all run inside this call, on the polling
        // thread.
        _transport.Poll(this);
    }

    public CommandMessage PlaceBuilding(BuildingType type, HexCoord tile, int turn = 0)
        => Send(Commands.PlaceBuilding(type, tile, turn));

    public CommandMessage SpawnCarriers(HexCoord tile, int count) => Send(Commands.SpawnCarriers(tile, count));

    public CommandMessage Demolish(HexCoord tile) => Send(Commands.Demolish(tile));

    public CommandMessage Survey(HexCoord tile) => Send(Commands.Survey(tile));

    public CommandMessage SetPriority(HexCoord tile, bool priority) => Send(Commands.SetPriority(tile, priority));

    public CommandMessage MoveSoldiers(IReadOnlyList<int> soldiers, HexCoord tile)
        => Send(Commands.MoveSoldiers(soldiers, tile));

    public CommandMessage AttackBuilding(IReadOnlyList<int> soldiers, HexCoord tile)
        => Send(Commands.AttackBuilding(soldiers, tile));

    public CommandMessage SetGarrison(HexCoord tower, int swordsmen, int bowmen)
        => Send(Commands.SetGarrison(tower, swordsmen, bowmen));

    public CommandMessage SetRecruitRank(HexCoord tile, int rank) => Send(Commands.SetRecruitRank(tile, rank));

    public CommandMessage SetWorkArea(HexCoord building, HexCoord? center)
        => Send(Commands.SetWorkArea(building, center));

    public CommandMessage CastSpell(int priest, Spell spell, HexCoord tile)
        => Send(Commands.CastSpell(priest, spell, tile));

    public CommandMessage SendScout(HexCoord tile, bool outpost = false) => Send(Commands.SendScout(tile, outpost));

    public CommandMessage MakePioneers(HexCoord near, int count) => Send(Commands.MakePioneers(near, count));

    public CommandMessage DismissPioneers(IEnumerable<int> pioneers) => Send(Commands.DismissPioneers(pioneers));

    public CommandMessage ProposeDiplomacy(int other, Relation relation) => Send(Commands.ProposeDiplomacy(other, relation));

    public CommandMessage AnswerDiplomacy(int proposer, bool accept) => Send(Commands.AnswerDiplomacy(proposer, accept));

    public CommandMessage DeclareWar(int other) => Send(Commands.DeclareWar(other));

    public CommandMessage PostOffer(int receiver, Good good, int amount, int batches = 1, int keepAbove = 0, int intervalSeconds = 0)
        => Send(Commands.PostOffer(receiver, good, amount, batches, keepAbove, intervalSeconds));

    public CommandMessage CancelAgreement(int agreement) => Send(Commands.CancelAgreement(agreement));

    public CommandMessage OfferSwap(int receiver, Good good, int amount, Good returnGood, int returnAmount, int batches = 1, int keepAbove = 0, int intervalSeconds = 0)
        => Send(Commands.OfferSwap(receiver, good, amount, returnGood, returnAmount, batches, keepAbove, intervalSeconds));

    public CommandMessage AcceptOffer(int agreement) => Send(Commands.AcceptOffer(agreement));

    public CommandMessage SetGuards(HexCoord post, int guards) => Send(Commands.SetGuards(post, guards));

    public CommandMessage StartExpedition(HexCoord dock, HexCoord shore) => Send(Commands.StartExpedition(dock, shore));

    public CommandMessage LoadFerry(int ferry) => Send(Commands.LoadFerry(ferry));

    public CommandMessage UnloadFerry(int ferry) => Send(Commands.UnloadFerry(ferry));

    public CommandMessage AttackUnit(IReadOnlyList<int> warships, int target)
        => Send(Commands.AttackUnit(warships, target));

    public CommandMessage Patrol(IReadOnlyList<int> warships, HexCoord tile) => Send(Commands.Patrol(warships, tile));

    public CommandMessage BuildBoat(HexCoord dock, SettlerKind kind) => Send(Commands.BuildBoat(dock, kind));

    public CommandMessage ExpandPost(HexCoord post, BuildingType expansion) => Send(Commands.ExpandPost(post, expansion));

    public CommandMessage SetActive(HexCoord tile, bool active) => Send(Commands.SetActive(tile, active));

    public CommandMessage QueueOrder(BuildingType workshop, Good good) => Send(Commands.QueueOrder(workshop, good));

    public CommandMessage CancelOrder(BuildingType workshop, int index) => Send(Commands.CancelOrder(workshop, index));

    public CommandMessage SetOrderMode(BuildingType workshop, bool auto) => Send(Commands.SetOrderMode(workshop, auto));

    public void Dispose()
    {
        // The flag goes first so a disconnect raised while disposing doesn't schedule a retry.
        _disposed = true;
        _reconnectAtMs = -1;
        _transport.Dispose();
    }

    void IClientTransportHandler.OnConnected()
    {
        Disconnected = false;
        _writer.Clear();
        // A spectator never resumes even with a sink; it always asks for a fresh start.
        var shadow = Shadow != null && _role == ClientRole.Player;
        // Only a player with a shadow asks to resume from where its log ends; everyone else starts fresh.
        var resume = shadow ? Shadow!.ResumeFrom() : -1;
        // ProtocolVersion.Current is sent as the first hello field; server and client must agree on it.
        ProtocolCodec.Write(_writer, new HelloMessage(ProtocolVersion.Current, _playerName, _role, _resumeToken, resume));
        _transport.Send(_writer.WrittenSpan);
    }

    void IClientTransportHandler.OnDisconnected()
    {
        Disconnected = true;
        // Runs before the retry decision, so commands are reported lost whether or not a retry
        // follows.
        var lost = Commands.DropPending();
        if (lost.Count > 0)
        {
            CommandsLost?.Invoke(lost);
        }
        // Retry while the policy allows it and nothing has ruled it out.
        var retrying = _policy is { } p && !_disposed && Rejected == null && ProtocolError == null &&
                       _failedAttempts < p.MaxAttempts;
        Reconnecting = retrying;
        if (retrying)
        {
            // Doubling and capped; shifts clamped so MaxAttempts can't overflow the backoff arithmetic.
            var delay = Math.Min(_policy!.MaxDelayMs, (long)_policy.FirstDelayMs << Math.Min(_failedAttempts, 20));
            _failedAttempts++;
            _reconnectAtMs = _clockMs() + delay;
        }
    }

    void IClientTransportHandler.OnMessage(ReadOnlySpan<byte> data)
    {
        // Counted before decoding, so frames that fail to parse are included too.
        BytesReceived += data.Length;
        MessagesReceived++;
        try
        {
            var message = ProtocolCodec.ReadServer(data);
            switch (message)
            {
                // After the first welcome, lobby frames fall through to the default case and go to
                // the world.
                case LobbyStateMessage lobby when World == null:
                    Lobby = lobby;
                    Reconnecting = false;
                    _failedAttempts = 0;
                    break;

                case WelcomeMessage welcome:
                    Lobby = null; // may linger from the table
                    if (World is not null)
                    {
                        // Any welcome after the first counts as a rejoin, whether it came after a
                        // drop or on the same connection.
                        Rejoins++;
                    }
                    // The old world and its handler are replaced, not merged; views holding the
                    // old instance keep reading stale data.
                    World = new ClientWorld(welcome);
                    World.CommandResultReceived += OnCommandResult;
                    var token = welcome.ResumeToken;
                    if (token != 0)
                    {
                        _resumeToken = token;
                    }
                    // A welcome means the connection is back: the retry state starts over.
                    Reconnecting = false;
                    _failedAttempts = 0;
                    break;

                case ShadowMessage shadow:
                    if (Shadow is null)
                    {
                        throw new ProtocolException("A shadow nobody asked for.");
                    }
                    Shadow.Receive(shadow);
                    break;

                case HandshakeRejectedMessage rejected:
                    Rejected = rejected.Reason;
                    Reconnecting = false; // a rejection isn't retryable — let the caller see it
                    break;

                // Game frames need a world. While a reconnect is pending they are dropped; before the
                // first welcome they are an error.
                default:
                    // Frames are skipped while reconnecting; they're dropped, not queued for
                    // later.
                    if (World != null && !Reconnecting)
                    {
                        World.Apply(message);
                    }
                    else if (World is null)
                    {
                        // Throwing here sends control to the catch below, which records the error
                        // and closes the connection.
                        throw new ProtocolException(message.GetType().Name + " arrived before Welcome.");
                    }
                    break;
            }
        }
        catch (ProtocolException e)
        {
            // Quietly disconnecting here would just look like a mysterious crash.
            ProtocolError = e.Message;
            Reconnecting = false;
            // The transport then reports a disconnect; with ProtocolError set, no retry is
            // scheduled.
            _transport.Disconnect();
        }
    }

    private void OnCommandResult(CommandResultMessage result)
    {
        // Echoes for commands not pending here are discarded silently.
        if (Commands.TryResolve(result, out var entry))
        {
            CommandResolved?.Invoke(entry, result.Outcome);
        }
    }

    private CommandMessage Send(CommandMessage command)
    {
        // Checked before writing, so a spectator's command is never tracked or sent.
        if (IsSpectator)
        {
            throw new InvalidOperationException("Spectators can't give orders.");
        }
        SendMessage(command);
        return command;
    }

    private void SendMessage(ClientMessage message)
    {
        _writer.Clear();
        ProtocolCodec.Write(_writer, message);
        _transport.Send(_writer.WrittenSpan);
    }
}
