using Settlings.Shared;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Protocol;

/// <summary>Server's reply to <see cref="HelloMessage"/>.
/// <para>Beyond the slot and the board, the handshake carries the state the
/// client needs to be a quorum member from its first frame: the
/// <b>start tick</b> — <c>Tick</c> — to seed its tick gate with; and a
/// <b>resume token</b> (<c>ResumeToken</c>) it presents back to recover the
/// same slot after a drop — the honest successor to the dropout that
/// <i>went</i> with a dead peer.
/// </para></summary>
/// <param name="ProtocolVersion">Must equal the client's; payload-shape changes require a bump.</param>
/// <param name="PlayerId">Authoritative identity.</param>
/// <param name="PlayerCount">Total slots in this session.</param>
/// <param name="MapWidth">Map dimensions.</param>
/// <param name="MapHeight">Map dimensions.</param>
/// <param name="Tick">The simulation tick the client's tick queues start at — a
/// freshly claimed slot sits inside <see cref="TickView.WaitLimit"/>, so it counts toward
/// the shared window's minimum and the tick cannot advance on the one frame it would be
/// missing, nor may the client assume <c>0</c> while the server is at <c>500</c>.
/// <para>A resumer derives it from its own start time instead: the gap is <i>wall time</i>,
/// so the countdown is advanced to <c>CurrentTick</c> — never rewound, which would stall
/// both forever.</para></param>
/// <param name="StartTile">The tile the server spawned this player on — the client's
/// start focus and the settler count shown on it come from here.</param>
/// <param name="Role">Active vs lobby-watcher. A watcher owns no <see cref="PlayerId"/>,
/// sends nothing in-game, and receives everything — role is the only thing the byte says.
/// Ignored by an older client, which handshakes as ever and is just never seated or
/// counted: present, not ready, and blocking the room's start.</param>
/// <param name="ResumeToken">A secret only the slot's simulation binds:
/// <i>resets with the slot</i> — lobby traffic proves nothing about a drop — and is
/// <b>cryptographically</b> random, so the very same slot's new socket is never
/// the resumer. Present it back in <see cref="HelloMessage.ResumeToken"/> with the
/// seat in <see cref="HelloMessage.PlayerId"/> to recover <b>the same slot</b>
/// after a drop — a token that does not match the seat's simulation joins fresh
/// instead. Zero means no drop could ever be repaired, so it does not present.</param>
public sealed record WelcomeMessage(
	ushort ProtocolVersion,
	int PlayerId,
	int PlayerCount,
	int MapWidth,
	int MapHeight,
	int Tick,
	HexCoord StartTile,
	ClientRole Role = ClientRole.Player,
	ulong ResumeToken = 0,
	bool Sandbox = false,
	MatchRules Match = default,
	System.Collections.Immutable.ImmutableArray<Faction> Factions = default,
	MapShape MapShape = MapShape.Slanted)
	: ServerMessage
{
	/// <summary>The faction each seat was <b>drawn</b> — the roster's. Empty (a pinned
	/// match, every seat Forest) answers the <i>native</i> assignment, whose links are
	/// the older ones' and which no one draws; a faction picked <i>after</i> this
	/// handshake segments as its seat's native until the old client re-reads the wheel
	/// on a recovery path that does re-derive ownership. (The seat's
	/// <i>start tile</i> is no longer native: a drawn faction propagates from its own
	/// home, so the welcome portrays the spawn the server used.)
	/// </summary>
	public Faction FactionOf(int player) => Factions.IsDefaultOrEmpty ? Faction.Forest : Factions[player];

	/// <summary>The welcome's field-wise equality, which the compiler's value equality cannot mean for an
	/// <see cref="ImmutableArray{T}"/> (identity, not contents). Invisible to every consumer — none of
	/// which compares welcomes today — and corrected rather than suppressed.</summary>
	public bool Equals(WelcomeMessage? other) =>
		other is not null &&
		ProtocolVersion == other.ProtocolVersion && PlayerId == other.PlayerId &&
		PlayerCount == other.PlayerCount && MapWidth == other.MapWidth &&
		MapHeight == other.MapHeight && Tick == other.Tick && StartTile == other.StartTile &&
		Role == other.Role && ResumeToken == other.ResumeToken && Sandbox == other.Sandbox &&
		Match == other.Match && MapShape == other.MapShape &&
		Enumerable.Range(0, PlayerCount).All(p => FactionOf(p) == other.FactionOf(p));

	// A VALUE the compiler would still fail (element equality of the faction array) — the hash mixes the
	// scalars every welcome shares, which is coarser than equals and therefore still correct.
	public override int GetHashCode() => HashCode.Combine(PlayerId, PlayerCount, Tick, ResumeToken);
}

/// <summary>Server's refusal of a handshake — a closed code set the client classifies without parsing prose.</summary>
/// <param name="Reason">Why the handshake was refused.</param>
public sealed record HandshakeRejectedMessage(RejectReason Reason) : ServerMessage;

/// <summary>General states that the server acknowledged a command sequence without binding semantics to the protocol.</summary>
/// <param name="Sequence">The peer-local command sequence being acknowledged.</param>
/// <param name="Outcome">The acknowledgement result returned unchanged by the adapter.</param>
public sealed record CommandResultMessage(uint Sequence, CommandOutcome Outcome) : ServerMessage;

/// <summary>
/// One revealed slice of the OODA-map (an Andean summit is one compact slice;
/// the Amazon's canopy is one slice per river tile, because the forest turns around each
/// and nowhere else; the mesh assembles by coordinate — the client paints nothing until
/// the lines fit). Terrain is deterministically derivable from the server seed, so a
/// client could generate it locally — but the server streams it so the neutrality hook
/// (see Docs/android_client_port.md) stays in the one direction-agnostic place.
/// </summary>
/// <param name="StartIndex">The slice's first tile (south-west, world-scale id); <paramref name="Tiles"/> follows in index order.</param>
/// <param name="Tiles">The slice's terrain, one byte each in index order.</param>
public sealed record TerrainChunkMessage(int StartIndex, Terrain[] Tiles) : ServerMessage;

/// <summary>The land's altitude for one OODA-slice — its own message, so renderers with no
/// use for altitude don't have to decode it. One byte per tile in index order. The server
/// streams the altitude beside the terrain; the client derives the normals it shades the
/// slopes with itself ((<c>neighbour − tile</c>) × exaggeration ×
/// <see cref="Normals.TerrainMetersPerAltitudeStep"/> — the sphere's metric being its
/// exchange space, not OODA's).</summary>
/// <param name="StartIndex">The slice's first tile (south-west, world-scale id); <paramref name="Altitudes"/> follows in index order.</param>
/// <param name="Altitudes">The slice's altitude, one byte each in index order.</param>
public sealed record AltitudeChunkMessage(int StartIndex, byte[] Altitudes) : ServerMessage;

/// <summary>One bit per revealed tile: is there a fish here? Rides the deeply revealed
/// tiles only — it's fishing's render state (river water stays "ice", signal-green fish),
/// and staff are <i>targeted</i> at these tiles, which the renderer should show.</summary>
/// <param name="StartIndex">The slice's first tile; <paramref name="Fish"/> is one byte per tile, in index order.</param>
/// <param name="Fish">One byte per tile — zero or non-zero.</param>
public sealed record FishChunkMessage(int StartIndex, byte[] Fish) : ServerMessage;

/// <summary>
/// One simulation tick sent to one receiving peer. This is also the synchronization barrier: the client
/// may advance tick <c>Tick + 1</c> after receiving a frame for it, including an empty one.
/// </summary>
public sealed record TickFrameMessage(int Tick, IReadOnlyList<WireEvent> Events) : ServerMessage;
