using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using Settlings.Shared.Grid;

namespace Settlings.Protocol;

/// <summary>Malformed input. Kept separate from <see cref="ArgumentException"/> so a bad packet can be dropped without reading as a programmer error.</summary>
public sealed class ProtocolException(string message) : Exception(message);

public ref struct ProtocolReader(ReadOnlySpan<byte> data)
{
    readonly ReadOnlySpan<byte> _data = data;
    int _position;

    /// <summary>
    /// A message is fully consumed only when the position reaches the end.
    /// </summary>
    public readonly bool AtEnd => _position == _data.Length;
    public readonly int Remaining => _data.Length - _position;

    public byte ReadByte()
    {
        if (_position >= _data.Length) throw new ProtocolException("Unexpected end of message.");
        return _data[_position++];
    }

    public ulong ReadUInt64()
    {
        if (Remaining < 8) throw new ProtocolException("Unexpected end of message.");
        var value = BinaryPrimitives.ReadUInt64LittleEndian(_data[_position..]);
        _position += 8;
        return value;
    }

    // At most five bytes, so a sender cannot hold the reader.
    public uint ReadVarUInt()
    {
        uint result = 0;
        // Allows at most five bytes of seven bits each: 35 bits, enough to hold 32.
        for (var shift = 0; shift < 35; shift += 7)
        {
            var b = ReadByte();
            // The fifth byte may carry only the top four bits of a 32-bit value.
            if (shift == 28 && b > 0x0F) throw new ProtocolException("Varint overflows 32 bits.");
            result |= (uint)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return result;
        }
        throw new ProtocolException("Varint overflows 32 bits.");
    }

    public int ReadNonNegative()
    {
        var value = ReadVarUInt();
        if (value > int.MaxValue) throw new ProtocolException("Value out of range.");
        return (int)value;
    }

    public int ReadVarInt()
    {
        var raw = ReadVarUInt();
        // Zigzag decoding: 0, 1, 2, 3 map to 0, -1, 1, -2.
        return (int)(raw >> 1) ^ -(int)(raw & 1);
    }

    /// <summary>Reads one byte and rejects any value the enum does not define.</summary>
    public TEnum ReadEnum<TEnum>() where TEnum : struct, Enum
    {
        var value = ReadByte();
        // Enum.ToObject accepts any byte, so the IsDefined check is what rejects unknown values.
        var result = (TEnum)Enum.ToObject(typeof(TEnum), value);
        if (!Enum.IsDefined(result))
            throw new ProtocolException($"Unknown {typeof(TEnum).Name} value {value}.");
        return result;
    }

    /// <summary>Caps the allocation a sender can make with one length prefix.</summary>
    public int ReadCount(int max)
    {
        var count = ReadNonNegative();
        if (count > max) throw new ProtocolException($"Count {count} exceeds limit {max}.");
        return count;
    }

    public string ReadString()
    {
        // The cap of 64 is in bytes, not characters, so a name of multibyte characters holds fewer
        // than 64 characters.
        var length = ReadCount(ProtocolLimits.MaxStringBytes);
        var bytes = Take(length);
        try
        {
            // The length prefix counts UTF-8 bytes.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Invalid UTF-8 comes from the peer, like a too-long length, so it is malformed input.
            throw new ProtocolException("String is not valid UTF-8.");
        }
    }

    // Coordinates come from the peer, so both are capped.
    public HexCoord ReadTile()
    {
        var q = ReadCount(4095);
        var r = ReadCount(4095);
        return new HexCoord(q, r);
    }

    public HexDirection[] ReadPath()
    {
        // The cap is checked before the path is allocated; directions are packed three bits each.
        var length = ReadCount(ProtocolLimits.MaxPathLength);
        // Three bits per direction rounded up to whole bytes: 5 directions need 15 bits and take 2
        // bytes.
        var bytes = Take((length * 3 + 7) / 8);
        var path = new HexDirection[length];

        var window = 0u;
        var filled = 0;
        var index = 0;
        for (var i = 0; i < length; i++)
        {
            // The window is refilled only when it holds fewer than three bits, so a direction can
            // span a byte boundary.
            if (filled < 3)
            {
                window |= (uint)bytes[index++] << filled;
                filled += 8;
            }

            var raw = window & 0b111;
            // Values 6 and 7 fit in three bits but are not directions, so they are refused.
            if (raw >= 6)
                throw new ProtocolException($"Invalid direction {raw}.");
            path[i] = (HexDirection)raw;

            window >>= 3;
            filled -= 3;
        }
        return path;
    }

    /// <summary>
    /// The returned span points into the input buffer and is valid only as long as it is.
    /// </summary>
    public ReadOnlySpan<byte> ReadBytes(int count) => Take(count);

    public readonly void ExpectEnd()
    {
        if (!AtEnd) throw new ProtocolException($"{Remaining} unexpected trailing bytes.");
    }

    ReadOnlySpan<byte> Take(int count)
    {
        // Checking against Remaining before slicing turns a short message into a ProtocolException
        // rather than an out-of-range error.
        if (count > Remaining) throw new ProtocolException("Unexpected end of message.");
        var slice = _data.Slice(_position, count);
        _position += count;
        return slice;
    }
}
