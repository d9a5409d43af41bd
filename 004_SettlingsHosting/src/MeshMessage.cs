/*
 * Turns the messages players send one another during a match into bytes and back. Encode matches
 * the runtime subtype, writes a one-byte type tag, then writes that subtype's fields through
 * ProtocolWriter. Decode reads the tag, reads the same fields in the same order, and builds the
 * record. It then calls ExpectEnd, so a buffer with bytes left over is rejected as malformed. The
 * two sides must change together: any field added, removed or reordered in one must be matched in
 * the other.
 */
namespace Settlings.Hosting;

using System.Collections.Immutable;
using Settlings.Protocol;
using Settlings.Shared.Game;

/// <summary>
/// Host migration's voice: the messages that pass between the players while the match
/// runs, deciding what happens if the host is lost, and carrying out the decision.
/// Deliberately not the <see cref="Settlings.Protocol.Message"/> vocabulary: that one is
/// the client's and the host's, while this is between the players.
/// </summary>
public abstract record MeshMessage
{
    /// <summary>
    /// These numbers are the tag byte at the start of every encoded message. Renumbering one means
    /// a peer using the old numbering decodes a different message.
    /// </summary>
    enum Type : byte
    {
        Hello = 1,
        Roster = 2,
        Report = 3,
        Vote = 4,
        NewHost = 5,
        Fetch = 6,
        Records = 7,
    }

    /// <summary>Encodes this message.</summary>
    public byte[] Encode()
    {
        ProtocolWriter w = new(256);
        // Each arm writes its tag first, then its fields in exactly the order the matching reader
        // in Decode expects.
        switch (this)
        {
            case MeshHello h:
                w.WriteByte((byte)Type.Hello);
                w.WriteUInt64(h.GameId);
                w.WriteVarUInt(h.Epoch);
                w.WriteString(h.Name);
                w.WriteString(h.HostName);
                break;
            case MeshRoster r:
                w.WriteByte((byte)Type.Roster);
                w.WriteUInt64(r.GameId);
                w.WriteVarUInt(r.Epoch);
                // Each list is sent as a count followed by its items. ReadRoster accepts at most
                // 64 players and 64 AIs.
                w.WriteVarUInt(r.Players.Length);
                foreach (RosterPlayer p in r.Players)
                {
                    w.WriteString(p.Name);
                    w.WriteString(p.Address);
                    // The flag goes out as 1 or 0, and the reader treats any nonzero byte as true.
                    w.WriteByte((byte)(p.Fit ? 1 : 0));
                }

                w.WriteVarUInt(r.Ais.Length);
                foreach (RosterAi a in r.Ais)
                {
                    w.WriteString(a.Name);
                    w.WriteByte((byte)a.Level);
                }

                break;
            case MeshReport r:
                w.WriteByte((byte)Type.Report);
                w.WriteVarUInt(r.Epoch);
                w.WriteByte((byte)(r.Fit ? 1 : 0));
                // Problem goes on the wire before Linked, even though ReadReport passes Linked to
                // the constructor first. Only the wire order has to match.
                w.WriteString(r.Problem);
                w.WriteVarUInt(r.Linked.Length);
                foreach (string name in r.Linked)
                {
                    w.WriteString(name);
                }

                break;
            case MeshVote v:
                w.WriteByte((byte)Type.Vote);
                w.WriteVarUInt(v.Epoch);
                w.WriteString(v.Candidate);
                // The tick is shifted up by one so that -1 fits an unsigned varint. A tick of -1
                // is sent as 0, and 41 is sent as 42. Decode subtracts one to get the original
                // back.
                w.WriteVarUInt(v.Tick + 1);
                // Decode reads this back through ReadLength, which rejects any value above
                // long.MaxValue.
                w.WriteUInt64((ulong)v.Length);
                break;
            case MeshNewHost n:
                w.WriteByte((byte)Type.NewHost);
                w.WriteVarUInt(n.Epoch);
                w.WriteString(n.Name);
                break;
            case MeshFetch f:
                w.WriteByte((byte)Type.Fetch);
                w.WriteUInt64((ulong)f.From);
                break;
            case MeshRecords r:
                w.WriteByte((byte)Type.Records);
                w.WriteUInt64((ulong)r.Offset);
                w.WriteVarUInt(r.Tick + 1);
                // The byte count comes before the raw bytes. ReadRecords allows at most 1 << 20
                // (1,048,576) bytes.
                w.WriteVarUInt(r.Bytes.Length);
                w.WriteBytes(r.Bytes);
                break;
            default:
                // Any subtype not listed above reaches this arm, so it cannot be encoded.
                throw new ArgumentException($"Unknown mesh message {GetType().Name}.");
        }

        return w.ToArray();
    }

    /// <summary>Decodes a message. Throws <see cref="ProtocolException"/> on anything malformed.</summary>
    public static MeshMessage Decode(ReadOnlySpan<byte> data)
    {
        ProtocolReader r = new(data);
        // The cast is unchecked. A tag with no named value falls through to the discard arm below
        // and throws ProtocolException.
        Type type = (Type)r.ReadByte();
        MeshMessage message = type switch
        {
            Type.Hello => new MeshHello(r.ReadUInt64(), r.ReadNonNegative(), r.ReadString(), r.ReadString()),
            Type.Roster => ReadRoster(ref r),
            Type.Report => ReadReport(ref r),
            Type.Vote => new MeshVote(r.ReadNonNegative(), r.ReadString(), r.ReadNonNegative() - 1,
                ReadLength(ref r)),
            Type.NewHost => new MeshNewHost(r.ReadNonNegative(), r.ReadString()),
            Type.Fetch => new MeshFetch(ReadLength(ref r)),
            Type.Records => ReadRecords(ref r),
            _ => throw new ProtocolException($"Unknown mesh message type {(byte)type}."),
        };
        // Trailing bytes after a complete message count as malformed, not as extra data to ignore.
        r.ExpectEnd();
        return message;
    }

    static MeshRoster ReadRoster(ref ProtocolReader r)
    {
        ulong gameId = r.ReadUInt64();
        int epoch = r.ReadNonNegative();
        ImmutableArray<RosterPlayer>.Builder players = ImmutableArray.CreateBuilder<RosterPlayer>();
        // ReadCount(64) caps the number of items read, so a forged count cannot drive an unbounded
        // loop.
        for (int n = r.ReadCount(64); n > 0; n--)
        {
            players.Add(new RosterPlayer(r.ReadString(), r.ReadString(), r.ReadByte() != 0));
        }

        ImmutableArray<RosterAi>.Builder ais = ImmutableArray.CreateBuilder<RosterAi>();
        for (int n = r.ReadCount(64); n > 0; n--)
        {
            ais.Add(new RosterAi(r.ReadString(), r.ReadEnum<AiLevel>()));
        }

        return new MeshRoster(gameId, epoch, players.ToImmutable(), ais.ToImmutable());
    }

    static MeshReport ReadReport(ref ProtocolReader r)
    {
        int epoch = r.ReadNonNegative();
        bool fit = r.ReadByte() != 0;
        string problem = r.ReadString();
        ImmutableArray<string>.Builder linked = ImmutableArray.CreateBuilder<string>();
        for (int n = r.ReadCount(64); n > 0; n--)
        {
            linked.Add(r.ReadString());
        }

        return new MeshReport(epoch, fit, linked.ToImmutable(), problem);
    }

    static MeshRecords ReadRecords(ref ProtocolReader r)
    {
        long offset = ReadLength(ref r);
        // Undoes the +1 applied when encoding: a wire value of 0 gives -1, and 42 gives 41.
        int tick = r.ReadNonNegative() - 1;
        int count = r.ReadCount(1 << 20);
        return new MeshRecords(offset, tick, r.ReadBytes(count).ToArray());
    }

    static long ReadLength(ref ProtocolReader r)
    {
        // Any value above long.MaxValue, such as 2^63, would turn negative when cast, so it is
        // rejected first.
        ulong value = r.ReadUInt64();
        if (value > long.MaxValue)
        {
            throw new ProtocolException("Length out of range.");
        }

        return (long)value;
    }
}

/// <summary>A player introducing itself to the others.</summary>
public sealed record MeshHello(ulong GameId, int Epoch, string Name, string HostName) : MeshMessage;

/// <summary>
/// One player in a roster. It is sent as the name string, then the address string, then the Fit
/// flag as one byte.
/// </summary>
public sealed record RosterPlayer(string Name, string Address, bool Fit);
