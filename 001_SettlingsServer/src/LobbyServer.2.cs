using System.Collections.Immutable;
using Settlings.Protocol;
using Settlings.Shared.Game;
using Settlings.Sim;
using Settlings.Sim.Replays;
using Settlings.Transport;

namespace Settlings.Server;

/// <summary>
/// The waiting room. Before anyone plays, the server learns who they are, who sits where and what
/// the game is. It doesn't start the game until the host asks for it and everyone seated is ready.
/// <para>
/// The host is whoever has been seated longest, so whoever started the server comes first, and
/// the role passes to the next-longest seat when they leave. Spectators fall outside the count
/// and the ready test.
/// </para>
/// </summary>
public sealed class LobbyServer : IServerTransportHandler
{
	/// <summary>
	/// One entry per open connection, greeted or not; Slot stays -1 for spectators and for anyone
	/// not yet admitted.
	/// </summary>
	private sealed class Member(int connection)
	{
		public int Connection { get; } = connection;
		public bool Greeted;
		public string Name = "";
		public long ShadowFrom = -1;
		public int Slot = -1;
		public bool Ready;
		/// <summary>
		/// Join order from _nextJoin, so the lowest value among seated members is the host.
		/// </summary>
		public int Joined;
		public bool Closing;

		/// <summary>How many more ticks the connection stays open so the reason can arrive.</summary>
		public int CloseAt;
	}

	private readonly IServerTransport _transport;
	private readonly ServerOptions _options;
	private readonly SortedDictionary<int, Member> _members = new();
	private readonly ProtocolWriter _writer = new(256);
	private int _nextJoin;
	private bool _changed;

	public LobbyServer(IServerTransport transport, GameSettings settings, ServerOptions? options = null)
	{
		if (!settings.IsValid)
			throw new ArgumentException("Invalid settings.", nameof(settings));
		_transport = transport;
		_options = options ?? new ServerOptions();
		Settings = settings;
	}

	public GameSettings Settings { get; private set; }
	public bool StartRequested { get; private set; }
	public Action<string>? Log { get; set; }

	public IReadOnlyList<string> SeatNames =>
		[.. Enumerable.Range(0, Settings.Slots.Length).Select(slot => Seated(slot)?.Name)];

	public static string AiName(int slot, AiLevel level) => $"AI {slot + 1} ({level})";

	public void Tick()
	{
		_transport.Poll(this);
		// CloseAt is counted down only while Closing, so a closed member gets about three more
		// polls before the transport drops it.
		foreach (var member in _members.Values.Where(m => m.Closing && m.CloseAt-- <= 0).ToList())
			_transport.Disconnect(member.Connection);

		// State is broadcast at most once per tick, however many changes arrived since the last
		// one.
		if (!_changed)
			return;
		_changed = false;
		var seats = ImmutableArray.CreateRange(Enumerable.Range(0, Settings.Slots.Length).Select(slot =>
			Settings.Slots[slot].Kind == SlotKind.Ai
				? new LobbySeat(AiName(slot, Settings.Slots[slot].Level), true)
				: Seated(slot) is { } member ? new LobbySeat(member.Name, member.Ready) : new LobbySeat("", false)));
		var host = HostSlot();
		// Everyone greeted gets the same seats but their own slot, so each client knows where it
		// sits; closing members get nothing more after their rejection.
		foreach (var member in _members.Values.Where(m => m.Greeted && !m.Closing))
			Send(member, new LobbyStateMessage(Settings, member.Slot, host, seats));
	}

	/// <summary>Everyone has agreed. The game server takes over the lobby's connections.</summary>
	/// <param name="shadows">
	/// Start a shadow feed too: the same replay stream this game writes as it goes, offered to
	/// anyone who shows up as a shadow instead.
	/// </param>
	public GameServer Start(
		Func<Scenario, ReplayRecorder>? recorder = null, bool shadows = false)
	{
		var scenario = Scenarios.Generate(ScenarioSpec.From(Settings));
		var server = new GameServer(scenario, _transport, _options,
			recorder?.Invoke(scenario),
			shadows ? ShadowFeed.Start(scenario) : null){Log = Log};
		// Seats are reserved before connections are adopted, so every adopted player finds its
		// name already held.
		for (var slot = 0; slot < Settings.Slots.Length; slot++)
		{
			var player = Settings.PlayerOf(slot);
			if (Settings.Slots[slot].Kind == SlotKind.Ai)
				server.Reserve(player, AiName(slot, Settings.Slots[slot].Level));
			else if (Seated(slot) is { } member)
				server.Reserve(player, member.Name);
		}

		// Closing and ungreeted connections go now instead of being handed over half-open.
		foreach (var member in _members.Values)
		{
			if (member.Closing)
			{
				_transport.Disconnect(member.Connection);
			}
			else if (!member.Greeted)
				_transport.Disconnect(member.Connection);
			else
				server.Adopt(member.Connection, member.Name,
					member.Slot < 0 ? ClientRole.Spectator : ClientRole.Player, member.ShadowFrom);
		}

		Log?.Invoke($"Starting: {Settings.Players} players, {Settings.Width}x{Settings.Height}, {Settings.Match}.");
		return server;
	}

	/// <summary>
	/// Every connection is tracked from the first byte, but counts for nothing until a hello admits
	/// it.
	/// </summary>
	void IServerTransportHandler.OnConnected(int connection) => _members[connection] = new Member(connection);

	void IServerTransportHandler.OnDisconnected(int connection)
	{
		// Ungreeted or already-closed connections left no mark on the room, so their going needs
		// no broadcast.
		if (_members.Remove(connection, out var member) && member.Greeted)
		{
			Log?.Invoke($"{member.Name} left the lobby.");
			_changed = true;
		}
	}

	void IServerTransportHandler.OnMessage(int connection, ReadOnlySpan<byte> data)
	{
		// Once closing, further messages are ignored so the rejection isn't followed by a second
		// one.
		if (!_members.TryGetValue(connection, out var member) || member.Closing)
			return;
		ClientMessage message;
		try
		{
			message = ProtocolCodec.ReadClient(data);
		}
		catch (ProtocolException protocol)
		{
			Drop(member, $"malformed message: {protocol.Message}");
			return;
		}

		switch (message)
		{
			case HelloMessage hello when !member.Greeted:
				Greet(member, hello);
				break;
			// Order matters: the guarded cases must come before the catch-all for the same message
			// types below.
			case SetReadyMessage ready when member.Greeted && member.Slot >= 0:
				member.Ready = ready.Ready;
				_changed = true;
				break;
			case SetSettingsMessage { Settings: var settings } when member.Greeted && member.Slot >= 0 && member.Slot == HostSlot():
				ChangeSettings(settings);
				break;
			case StartGameMessage when member.Greeted && member.Slot >= 0 && member.Slot == HostSlot():
				// Spectators haven't volunteered to take part, so they can't hold the game back.
				if (_members.Values.Where(m => m.Slot >= 0 && m != member).All(m => m.Ready))
					StartRequested = true;
				else
					_changed = true;
				break;
			case SetFactionMessage { Faction: var faction } when member.Greeted && member.Slot >= 0:
			{
				var settings = Settings with { Slots = Settings.Slots.SetItem(member.Slot,
					Settings.Slots[member.Slot] with { Faction = faction }) };
				Settings = settings;
				// A new faction unreadies its owner, so nobody starts on a choice they haven't
				// confirmed.
				member.Ready = false;
				_changed = true;
				break;
			}
			case SetReadyMessage or StartGameMessage or SetSettingsMessage or SetFactionMessage when member.Greeted:
				// Not seated or not the host: not an error, the room just gets the current state again.
				_changed = true;
				break;
			default:
				Drop(member, $"unexpected {message.GetType().Name} in the lobby");
				break;
		}
	}

	private void Greet(Member member, HelloMessage hello)
	{
		// The name is checked trimmed, so padding can't slip a duplicate past the case-insensitive
		// comparison.
		var name = hello.PlayerName.Trim();
		// Kept even when rejected; it only matters for members later adopted by the game server.
		member.ShadowFrom = hello.ShadowFrom;
		if (hello.ProtocolVersion != 43)
		{
			Reject(member, RejectReason.VersionMismatch);
		}
		else if (name.Length == 0 || name.Length > _options.MaxNameLength || name.Any(char.IsControl))
		{
			Reject(member, RejectReason.InvalidName);
		}
		else if (_members.Values.Any(m => m.Greeted && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
			// Nor may anyone take a computer player's name.
			|| Enumerable.Range(0, Settings.Slots.Length).Any(slot =>
				Settings.Slots[slot].Kind == SlotKind.Ai
				&& string.Equals(AiName(slot, Settings.Slots[slot].Level), name, StringComparison.OrdinalIgnoreCase)))
		{
			Reject(member, RejectReason.NameTaken);
		}
		else if (hello.Role == ClientRole.Spectator)
		{
			// Spectators are capped on their own; players fill slots and never count toward this
			// limit.
			var watching = _members.Values.Count(m => m.Greeted && m.Slot < 0);
			if (watching >= _options.MaxSpectators)
				Reject(member, RejectReason.SpectatorsFull);
			else
				Admit(member, name, unseated: -1);
		}
		else
		{
			var slot = FreeSlot();
			if (slot < 0)
				Reject(member, RejectReason.LobbyFull);
			else
				Admit(member, name, slot);
		}
	}

	private void Admit(Member member, string name, int slot)
	{
		member.Name = name;
		member.Slot = slot;
		member.Greeted = true;
		member.Joined = _nextJoin++;
		_changed = true;
		Log?.Invoke(slot < 0 ? $"{name} is watching the lobby." : $"{name} took slot {slot + 1}.");
	}

	private void ChangeSettings(GameSettings settings)
	{
		_changed = true;
		// A change may not remove or close a slot someone is sitting in.
		if (_members.Values.Any(m => m.Slot >= settings.Slots.Length
			|| m.Slot >= 0 && settings.Slots[m.Slot].Kind != SlotKind.Open))
		{
			return;
		}

		// Nobody else's faction is the host's to pick for them.
		foreach (var member in _members.Values.Where(m => m.Slot >= 0 && m.Slot != HostSlot()))
			settings = settings with { Slots = settings.Slots.SetItem(member.Slot,
				settings.Slots[member.Slot] with { Faction = Settings.Slots[member.Slot].Faction }) };
		Settings = settings;
		// Everyone has to say so again: it's a different game now.
		var host = HostSlot();
		// The host keeps their flag; everyone else, spectators included, is reset.
		foreach (var member in _members.Values.Where(m => m.Slot != host))
			member.Ready = false;
	}

	/// <summary>The first open slot nobody sits in, or -1.</summary>
	private int FreeSlot()
	{
		for (var slot = 0; slot < Settings.Slots.Length; slot++)
			if (Settings.Slots[slot].Kind == SlotKind.Open && Seated(slot) is null)
				return slot;
		return -1;
	}

	private Member? Seated(int slot) => _members.Values.FirstOrDefault(m => m.Greeted && !m.Closing && m.Slot == slot);

	/// <summary>The slot of whoever has been seated longest, or -1.</summary>
	private int HostSlot() => _members.Values.Where(m => m.Greeted && !m.Closing && m.Slot >= 0)
		.MinBy(m => m.Joined)?.Slot ?? -1;

	private void Reject(Member member, RejectReason reason)
	{
		Send(member, new HandshakeRejectedMessage(reason));
		Close(member);
		Log?.Invoke($"Rejected connection {member.Connection}: {reason}.");
	}

	private void Drop(Member member, string why)
	{
		Log?.Invoke($"Dropping connection {member.Connection}: {why}.");
		Close(member);
	}

	/// <summary>
	/// Can't go the instant the reason is written: the connection stays open for a few more ticks
	/// so the reason can arrive.
	/// </summary>
	private void Close(Member member)
	{
		// Only admitted members were shown to the room, so only they need a fresh broadcast.
		if (member.Greeted)
			_changed = true;
		member.Greeted = false;
		member.Slot = -1;
		member.Closing = true;
		// With the countdown in Tick, the disconnect lands on the third tick after this.
		member.CloseAt = 2;
	}

	/// <summary>
	/// One shared writer: the bytes must be handed to the transport before the next Send clears it.
	/// </summary>
	private void Send(Member member, ServerMessage message)
	{
		_writer.Clear();
		ProtocolCodec.Write(_writer, message);
		_transport.Send(member.Connection, _writer.WrittenSpan);
	}
}
