/*
 * Turns client and server message records into bytes and parses them back, using the field helpers
 * in the other part of this class. Every message begins with a one-byte MessageType tag, and its
 * fields follow in a fixed order. The Write overloads switch on the record's runtime type, while
 * ReadClient and ReadServer switch on the tag. The write order of each message must match its read
 * order field for field. An unknown type is an ArgumentException on write and a ProtocolException
 * on read, and a read that leaves bytes unconsumed is rejected.
 */
using System;
using Settlings.Shared.Grid;

namespace Settlings.Protocol;

/// <summary>
/// Encodes and decodes the messages exchanged between client and server.
/// </summary>
public static partial class ProtocolCodec
{
    public static void Write(ProtocolWriter w, ClientMessage message)
    {
        switch (message)
        {
            case HelloMessage m:
                w.WriteByte((byte)MessageType.Hello);
                // Written as a varint, but ReadUShort on the reading side rejects anything above
                // 65535.
                w.WriteVarUInt(m.ProtocolVersion);
                w.WriteString(m.PlayerName);
                w.WriteByte((byte)m.Role);
                w.WriteUInt64(m.ResumeToken);
                // Shifted up by one so that -1, meaning nothing received yet, encodes as 0 and 100
                // as 101; ReadShadowFrom subtracts the one again.
                w.WriteUInt64((ulong)(m.ShadowFrom + 1));
                break;
            case CommandMessage m:
                w.WriteByte((byte)MessageType.Command);
                w.WriteVarUInt(m.Sequence);
                w.WriteByte((byte)m.Kind);
                w.WriteTile(m.Tile);
                w.WriteByte((byte)m.BuildingType);
                w.WriteVarUInt(m.Count);
                // The reader caps this count at MaxSettlersPerCommand and turns an empty list into
                // null.
                w.WriteVarUInt(m.SettlerIds.Length);
                foreach (var id in m.SettlerIds) w.WriteVarUInt(id);
                break;
            case SetSettingsMessage m:
                w.WriteByte((byte)MessageType.SetSettings);
                WriteSettings(w, m.Settings);
                break;
            case SetReadyMessage m:
                w.WriteByte((byte)MessageType.SetReady);
                w.WriteByte(m.Ready ? (byte)1 : (byte)0);
                break;
            case StartGameMessage:
                w.WriteByte((byte)MessageType.StartGame);
                break;
            case SetFactionMessage m:
                w.WriteByte((byte)MessageType.SetFaction);
                w.WriteByte((byte)m.Faction);
                break;
            default:
                throw new ArgumentException($"Unknown client message {message.GetType().Name}.", nameof(message));
        }
    }

    public static void Write(ProtocolWriter w, ServerMessage message)
    {
        switch (message)
        {
            case WelcomeMessage m:
                w.WriteByte((byte)MessageType.Welcome);
                w.WriteVarUInt(m.ProtocolVersion);
                w.WriteVarInt(m.PlayerId); // Zigzag: a spectator is -1.
                w.WriteVarUInt(m.PlayerCount);
                w.WriteVarUInt(m.MapWidth);
                w.WriteVarUInt(m.MapHeight);
                w.WriteVarUInt(m.Tick);
                w.WriteTile(m.StartTile);
                w.WriteByte((byte)m.Role);
                w.WriteUInt64(m.ResumeToken);
                w.WriteByte(m.Sandbox ? (byte)1 : (byte)0);
                w.WriteByte((byte)m.Match.Mode);
                w.WriteByte((byte)m.Match.TargetGood);
                w.WriteVarUInt(m.Match.TargetCount);
                // One faction per player; the client reads PlayerCount of them.
                for (var i = 0; i < m.PlayerCount; i++) w.WriteByte((byte)m.FactionOf(i));
                // Sent after the factions; ReadWelcome reads it last for the same reason.
                w.WriteByte((byte)m.MapShape);
                break;
            case HandshakeRejectedMessage m:
                w.WriteByte((byte)MessageType.HandshakeRejected);
                w.WriteByte((byte)m.Reason);
                break;
            case CommandResultMessage m:
                w.WriteByte((byte)MessageType.CommandResult);
                w.WriteVarUInt(m.Sequence);
                w.WriteByte((byte)m.Outcome);
                break;
            case TerrainChunkMessage m:
                // The chunk, shadow and frame helpers write their own type tag, so none is written
                // here.
                WriteTerrainChunk(w, m.StartIndex, m.Tiles);
                break;
            case AltitudeChunkMessage m:
                WriteAltitudeChunk(w, m.StartIndex, m.Altitudes);
                break;
            case FishChunkMessage m:
                WriteFishChunk(w, m.StartIndex, m.Fish);
                break;
            case LobbyStateMessage m:
                w.WriteByte((byte)MessageType.LobbyState);
                WriteSettings(w, m.Settings);
                // Both slots are shifted by one so -1 goes out as 0; ReadLobbyState caps the raw
                // value at the slot count and subtracts one, giving -1 to Slots.Length - 1.
                w.WriteVarUInt(m.YourSlot + 1);
                w.WriteVarUInt(m.HostSlot + 1);
                // No seat count is sent: the reader reads exactly Settings.Slots.Length seats, so
                // Seats must have that many entries.
                foreach (var seat in m.Seats)
                {
                    w.WriteString(seat.Name);
                    w.WriteByte(seat.Ready ? (byte)1 : (byte)0);
                }
                break;
            case ShadowMessage m:
                WriteShadow(w, m.Offset, m.Tick, m.Records);
                break;
            case TickFrameMessage m:
                // ReadTickFrame keeps reading events until it meets a WireEventKind.EndOfFrame
                // byte, so the frame must be closed by End.
                TickFrameWriter.Begin(w, m.Tick);
                foreach (var evt in m.Events)
                    TickFrameWriter.Write(w, evt);
                TickFrameWriter.End(w);
                break;
            default:
                throw new ArgumentException($"Unknown server message {message.GetType().Name}.", nameof(message));
        }
    }

    public static ClientMessage ReadClient(ReadOnlySpan<byte> data)
    {
        var r = new ProtocolReader(data);
        // C# evaluates arguments left to right, so the Hello constructor call consumes fields in
        // the order Write emitted them.
        var message = (MessageType)r.ReadByte() switch
        {
            MessageType.Hello => (ClientMessage)new HelloMessage(ReadUShort(ref r), r.ReadString(), r.ReadEnum<ClientRole>(), r.ReadUInt64(), ReadShadowFrom(ref r)),
            MessageType.Command => ReadCommand(ref r),
            MessageType.SetSettings => new SetSettingsMessage(ReadSettings(ref r)),
            MessageType.SetReady => new SetReadyMessage(ReadFlag(ref r)),
            MessageType.StartGame => new StartGameMessage(),
            MessageType.SetFaction => new SetFactionMessage(r.ReadEnum<Shared.Game.Faction>()),
            var t => throw new ProtocolException($"Unknown client message type {(byte)t}."),
        };
        // Rejects trailing bytes, so a longer or differently shaped message cannot parse as a
        // shorter one.
        r.ExpectEnd();
        return message;
    }

    public static ServerMessage ReadServer(ReadOnlySpan<byte> data)
    {
        var r = new ProtocolReader(data);
        // Tags that are valid client types still land in the throwing arm, since only server types
        // are listed.
        ServerMessage message = (MessageType)r.ReadByte() switch
        {
            MessageType.Welcome => ReadWelcome(ref r),
            MessageType.HandshakeRejected => new HandshakeRejectedMessage(r.ReadEnum<RejectReason>()),
            MessageType.CommandResult => new CommandResultMessage(r.ReadVarUInt(), r.ReadEnum<Shared.Game.CommandOutcome>()),
            MessageType.TerrainChunk => ReadTerrainChunk(ref r),
            MessageType.AltitudeChunk => ReadAltitudeChunk(ref r),
            MessageType.FishChunk => ReadFishChunk(ref r),
            MessageType.TickFrame => ReadTickFrame(ref r),
            MessageType.LobbyState => ReadLobbyState(ref r),
            MessageType.Shadow => ReadShadow(ref r),
            var t => throw new ProtocolException($"Unknown server message type {(byte)t}."),
        };
        r.ExpectEnd();
        return message;
    }
}
