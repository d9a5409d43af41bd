/*
 * Appends protocol values to a growable byte array, with a running Length marking the end of
 * written data. Each write method first calls Ensure to make room, then writes at Length and
 * advances it. WrittenSpan or ToArray read the result, and Clear rewinds Length so the same buffer
 * can be reused.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using Settlings.Shared.Grid;

namespace Settlings.Protocol;

/// <summary>Little-endian building blocks for protocol messages.</summary>
public sealed class ProtocolWriter
{
    private byte[] _buffer;
    public ProtocolWriter(int initialCapacity = 256) => _buffer = new byte[initialCapacity];

    /// <summary>Bytes written so far.</summary>
    public int Length { get; private set; }
    /// <summary>
    /// The span views the current array, so a later write that grows the buffer leaves this span on
    /// the old array.
    /// </summary>
    public ReadOnlySpan<byte> WrittenSpan => _buffer.AsSpan(0, Length);
    public byte[] ToArray() => WrittenSpan.ToArray();
    public void Clear() => Length = 0;

    public void WriteByte(byte value) { Ensure(1); _buffer[Length++] = value; }
    public void WriteUInt64(ulong value)
    {
        Ensure(8);
        BinaryPrimitives.WriteUInt64LittleEndian(_buffer.AsSpan(Length), value);
        Length += 8;
    }
    public void WriteVarUInt(uint value)
    {
        // Reserves the five-byte worst case. Each byte carries seven bits, low bits first, with
        // the high bit marking that more bytes follow, so 300 becomes 0xAC 0x02.
        Ensure(5);
        while (value >= 0x80)
        {
            _buffer[Length++] = (byte)(value | 0x80);
            value >>= 7;
        }
        _buffer[Length++] = (byte)value;
    }
    public void WriteVarUInt(int value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value);
        WriteVarUInt((uint)value);
    }
    /// <summary>Zigzag, so -1 costs one byte like everything else small.</summary>
    public void WriteVarInt(int value) => WriteVarUInt(unchecked((uint)((value << 1) ^ (value >> 31))));

    /// <summary>A length prefix, then the UTF-8 bytes; at most 64 bytes.</summary>
    public void WriteString(string value)
    {
        var size = Encoding.UTF8.GetByteCount(value);
        // The limit is checked before anything is written, so a rejected string leaves the writer
        // unchanged.
        if (size > ProtocolLimits.MaxStringBytes) throw new ArgumentException($"String exceeds {ProtocolLimits.MaxStringBytes} bytes.", nameof(value));
        WriteVarUInt(size);
        Ensure(size);
        Length += Encoding.UTF8.GetBytes(value.AsSpan(), _buffer.AsSpan(Length));
    }

    public void WriteBytes(ReadOnlySpan<byte> bytes)
    {
        Ensure(bytes.Length);
        bytes.CopyTo(_buffer.AsSpan(Length));
        Length += bytes.Length;
    }

    public void WriteTile(HexCoord tile) { WriteVarUInt(tile.X); WriteVarUInt(tile.Y); }

    /// <summary>Three bits a direction, packed across the bytes.</summary>
    public void WritePath(ReadOnlySpan<HexDirection> path)
    {
        if (path.Length > ProtocolLimits.MaxPathLength) throw new ArgumentException($"Path exceeds {ProtocolLimits.MaxPathLength} steps.", nameof(path));
        WriteVarUInt(path.Length);
        uint bits = 0;
        var shift = 0;
        foreach (var step in path)
        {
            bits |= (uint)(byte)step << shift;
            shift += 3;
            // Once a byte fills, it is flushed and the leftover bits are carried over. Three steps
            // make 9 bits, so one byte is written and one bit is kept for the final partial byte.
            if (shift >= 8)
            {
                WriteByte((byte)bits);
                bits >>= 8;
                shift -= 8;
            }
        }
        if (shift > 0) WriteByte((byte)bits);
    }

    private void Ensure(int extra)
    {
        if (Length + extra <= _buffer.Length) return;
        // Doubling keeps repeated growth cheap, and the larger target also covers a single write
        // bigger than the whole buffer.
        Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + extra));
    }
}
