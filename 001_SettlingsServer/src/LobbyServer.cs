using System.Collections.Immutable;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Sim;
using Settlings.Sim.Replays;
using Settlings.Transport;

namespace Settlings.Server;

/// <summary>
/// The pre-game face of a server: who is connected, who holds which slot, and the settings they
/// agreed on. It admits people, refuses the malformed, and <see cref="Start"/> hands the
/// assembled state to the game face.
/// </summary>
public sealed class LobbyServer : IServerTransportHandler
{
    private readonly IServerTransport _transport;
    private readonly ServerOptions _options;
    private readonly SortedDictionary<int, Member> _members = [];
    private readonly ProtocolWriter _writer = new(256);

    private int _nextJoin;
    private bool _changed;

    public LobbyServer(IServerTransport transport, GameSettings settings, ServerOptions? options = null)
    {
        if (!settings.IsValid) throw new ArgumentException("Invalid settings.", nameof(settings));
        _transport = transport;
        _options = options ?? new ServerOptions();
        Settings = settings;
    }

    /// <summary>The settings as they currently stand.</summary>
    public GameSettings Settings { get; private set; }

    /// <summary>Set once the host has asked to start and everyone else seated is ready.</summary>
    public bool StartRequested { get; private set; }

    /// <summary>What the lobby has to say — connections, departures, rejections.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>The name of whoever holds each slot, or null where nobody does.</summary>
    public IReadOnlyList<string> SeatNames => [.. Enumerable.Range(0, Settings.Slots.Length).Select(slot => Seated(slot)?.Name)];

    /// <summary>The name an AI announces itself under: its slot and its level, plainly.</summary>
    public static string AiName(int slot, AiLevel level) => $"AI {slot + 1} ({level})";

    /// <summary>Handle whatever has arrived since the last poll, and tell everyone in the lobby
    /// what changed. Cheap while the lobby is quiet.</summary>
    public void Tick()
    {
        _transport.Poll(this);

        // A member closed with CloseAt = 2 is tested at 2, then 1, then 0, so it is hung up on the
        // third Tick after Close.
        foreach (var member in _members.Values.Where(m => m.Closing).ToList())
            if (member.CloseAt-- <= 0) _transport.Disconnect(member.Connection);

        // Nothing is broadcast unless something changed, which keeps a quiet lobby cheap.
        if (!_changed) return;
        _changed = false;
        // AI slots always show as ready. Open human slots show an empty name and not ready.
        var seats = ImmutableArray.CreateRange(Enumerable.Range(0, Settings.Slots.Length).Select(slot =>
            Settings.Slots[slot].Kind == SlotKind.Ai
                ? new LobbySeat(AiName(slot, Settings.Slots[slot].Level), true)
                : Seated(slot) is { } occupant ? new LobbySeat(occupant.Name, occupant.Ready) : new LobbySeat("", false)));
        var host = HostSlot();
        // Closing and ungreeted connections get no lobby state. Spectators receive Slot -1.
        foreach (var receiver in _members.Values.Where(m => m.Greeted && !m.Closing))
            Send(receiver, new LobbyStateMessage(Settings, receiver.Slot, host, seats));
    }

    /// <summary>Start the match with whoever is in the lobby. AI slots and seated humans are
    /// reserved; every greeted connection is handed to the game as a player or a spectator, and
    /// the rest are hung up.</summary>
    public GameServer Start(Func<Scenario, ReplayRecorder?>? recorder = null, bool shadows = false)
    {
        var scenario = Scenarios.Generate(ScenarioSpec.From(Settings));
        var game = new GameServer(scenario, _transport, _options, recorder?.Invoke(scenario), shadows ? ShadowFeed.Start(scenario) : null) { Log = Log };

        // Only AI slots and human slots someone holds are reserved, under the same names the lobby
        // showed. Open human slots are not reserved.
        for (var slot = 0; slot < Settings.Slots.Length; slot++)
        {
            var player = Settings.PlayerOf(slot);
            if (Settings.Slots[slot].Kind == SlotKind.Ai)
                game.Reserve(player, AiName(slot, Settings.Slots[slot].Level));
            else if (Seated(slot) is { } occupant)
                game.Reserve(player, occupant.Name);
        }

        foreach (var member in _members.Values)
        {
            // Members still waiting out their close delay are hung up here rather than carried
            // into the game.
            if (member.Closing) _transport.Disconnect(member.Connection);
            else if (member.Greeted) game.Adopt(member.Connection, member.Name, member.Slot < 0 ? ClientRole.Spectator : ClientRole.Player, member.ShadowFrom);
            else _transport.Disconnect(member.Connection);
        }

        Log?.Invoke($"Starting: {Settings.Players} players, {Settings.Width}x{Settings.Height}, {Settings.Match}.");
        return game;
    }

    /// <summary>
    /// Every connection starts ungreeted, with no slot.
    /// </summary>
    void IServerTransportHandler.OnConnected(int connection) => _members[connection] = new Member(connection);

    void IServerTransportHandler.OnDisconnected(int connection)
    {
        // The entry is removed either way. Only a greeted member's departure is logged and
        // broadcast.
        if (!_members.Remove(connection, out var member) || !member.Greeted) return;
        Log?.Invoke(member.Name + " left the lobby.");
        _changed = true;
    }

    void IServerTransportHandler.OnMessage(int connection, ReadOnlySpan<byte> data)
    {
        // Messages from a closing member are ignored until it is hung up.
        if (!_members.TryGetValue(connection, out var member) || member.Closing) return;

        ClientMessage message;
        try { message = ProtocolCodec.ReadClient(data); }
        catch (ProtocolException exception) { Drop(member, "malformed message: " + exception.Message); return; }

        switch (message)
        {
            // A second Hello from a greeted member falls through to the default case and only
            // prompts a rebroadcast.
            case HelloMessage hello when !member.Greeted:
                Greet(member, hello);
                break;
            // Spectators (Slot -1) cannot ready up, pick a faction or act as host.
            case SetReadyMessage ready when member.Greeted && member.Slot >= 0:
                member.Ready = ready.Ready;
                _changed = true;
                break;
            case SetSettingsMessage change when member.Greeted && member.Slot >= 0 && member.Slot == HostSlot():
                ChangeSettings(change.Settings);
                break;
            case StartGameMessage when member.Greeted && member.Slot >= 0 && member.Slot == HostSlot():
                // The host's own readiness is not needed, so a host seated alone may start.
                // Otherwise the state is resent so the host sees who is not ready.
                if (_members.Values.Where(m => m.Slot >= 0 && !ReferenceEquals(m, member)).All(m => m.Ready))
                    StartRequested = true;
                else
                    _changed = true;
                break;
            case SetFactionMessage pick when member.Greeted && member.Slot >= 0:
                // Changing faction cancels the picker's ready.
                Settings = Settings with { Slots = Settings.Slots.SetItem(member.Slot, Settings.Slots[member.Slot] with { Faction = pick.Faction }) };
                member.Ready = false;
                _changed = true;
                break;
            default:
                // A greeted member's stray message gets a fresh lobby state. An ungreeted one is
                // hung up.
                if (member.Greeted) _changed = true;
                else Drop(member, "unexpected " + message.GetType().Name + " in the lobby");
                break;
        }
    }

    // --- Seating --------------------------------------------------------------------------------

    private void Greet(Member member, HelloMessage hello)
    {
        var name = hello.PlayerName.Trim();
        member.ShadowFrom = hello.ShadowFrom;
        // The version is checked before the name, so a wrong version is never reported as a name
        // problem.
        if (hello.ProtocolVersion != ProtocolVersion.Current)
        {
            Reject(member, RejectReason.VersionMismatch);
            return;
        }
        // The length is counted after trimming, in UTF-16 chars.
        if (name.Length == 0 || name.Length > _options.MaxNameLength || name.Any(char.IsControl))
        {
            Reject(member, RejectReason.InvalidName);
            return;
        }
        // Names are compared ignoring case, and against the AI names too. A closing member no
        // longer counts, because Close clears Greeted.
        if (_members.Values.Any(m => m.Greeted && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
            || Enumerable.Range(0, Settings.Slots.Length).Any(slot => Settings.Slots[slot].Kind == SlotKind.Ai && string.Equals(AiName(slot, Settings.Slots[slot].Level), name, StringComparison.OrdinalIgnoreCase)))
        {
            Reject(member, RejectReason.NameInUse);
            return;
        }

        if (hello.Role == ClientRole.Spectator)
        {
            // Greeted members without a slot are the spectators.
            var watching = _members.Values.Count(m => m.Greeted && m.Slot < 0);
            if (watching >= _options.MaxSpectators)
            {
                Reject(member, RejectReason.SpectatorsFull);
                return;
            }
            Admit(member, name, -1);
            return;
        }

        // Players get the lowest open human slot. Any free slot is taken; nothing is reserved per
        // name.
        var slot = FreeSlot();
        if (slot < 0)
        {
            Reject(member, RejectReason.ServerFull);
            return;
        }
        Admit(member, name, slot);
    }

    private void Admit(Member member, string name, int slot)
    {
        member.Name = name;
        member.Slot = slot;
        member.Greeted = true;
        // The join order only ever grows, and HostSlot picks the lowest, so the host passes to the
        // next-oldest seated member.
        member.Joined = _nextJoin++;
        _changed = true;
        Log?.Invoke(slot < 0 ? name + " is watching the lobby." : $"{name} took slot {slot + 1}.");
    }

    /// <summary>Apply the host's new settings, unless they would leave someone seated in a slot
    /// that is no longer open to a human. Everyone else keeps their faction and is no longer
    /// ready.</summary>
    private void ChangeSettings(GameSettings settings)
    {
        // Set even when the change is refused, so the host is sent back the settings that still
        // stand.
        _changed = true;

        // Refused if anyone would be left in a slot that is gone or no longer human.
        if (_members.Values.Any(m => m.Slot >= settings.Slots.Length || m.Slot >= 0 && settings.Slots[m.Slot].Kind != SlotKind.Open))
            return;

        // Everyone but the host keeps their current faction. The host's faction comes from the new
        // settings.
        foreach (var member in _members.Values.Where(m => m.Slot >= 0 && m.Slot != HostSlot()))
            settings = settings with { Slots = settings.Slots.SetItem(member.Slot, settings.Slots[member.Slot] with { Faction = Settings.Slots[member.Slot].Faction }) };

        Settings = settings;
        var host = HostSlot();
        // Spectators are unreadied too, which has no effect since they cannot be ready.
        foreach (var member in _members.Values.Where(m => m.Slot != host)) member.Ready = false;
    }

    /// <summary>The lowest slot the settings leave open to a human and nobody holds.</summary>
    private int FreeSlot()
    {
        for (var slot = 0; slot < Settings.Slots.Length; slot++)
            if (Settings.Slots[slot].Kind == SlotKind.Open && Seated(slot) is null) return slot;
        return -1;
    }

    /// <summary>The member holding a slot, if anyone does.</summary>
    private Member? Seated(int slot) => _members.Values.FirstOrDefault(m => m.Greeted && !m.Closing && m.Slot == slot);

    /// <summary>The host is whoever of the seated has been in the lobby longest.</summary>
    private int HostSlot() => _members.Values.Where(m => m.Greeted && !m.Closing && m.Slot >= 0).MinBy(m => m.Joined)?.Slot ?? -1;

    private void Reject(Member member, RejectReason reason)
    {
        // The rejection is sent before Close so that it goes out ahead of the delayed hang-up.
        Send(member, new HandshakeRejectedMessage(reason));
        Close(member);
        Log?.Invoke($"Rejected connection {member.Connection}: {reason}.");
    }

    private void Drop(Member member, string why)
    {
        Log?.Invoke($"Dropping connection {member.Connection}: {why}.");
        Close(member);
    }

    /// <summary>Hang up — a little late, so anything already sent is flushed.</summary>
    private void Close(Member member)
    {
        // The seat is freed at once, so others see it open and FreeSlot can give it away before
        // the hang-up.
        if (member.Greeted) _changed = true;
        member.Greeted = false;
        member.Slot = -1;
        member.Closing = true;
        member.CloseAt = 2;
    }

    private void Send(Member member, ServerMessage message)
    {
        // One writer serves every send. Its span must be handed over before the next Send clears
        // it.
        _writer.Clear();
        ProtocolCodec.Write(_writer, message);
        _transport.Send(member.Connection, _writer.WrittenSpan);
    }

    private sealed class Member(int connection)
    {
        public int Connection { get; } = connection;
        public bool Greeted { get; set; }
        public string Name { get; set; } = "";
        public long ShadowFrom { get; set; } = -1;
        public int Slot { get; set; } = -1;
        public bool Ready { get; set; }
        public int Joined { get; set; }
        public bool Closing { get; set; }
        public int CloseAt { get; set; }
    }
}
