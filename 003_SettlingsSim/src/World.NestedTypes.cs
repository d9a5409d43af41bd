using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Sim;

public sealed partial class World
{
    /// <summary>A herd of wild beasts living around its home tile.</summary>
    private sealed class Herd
    {
        public HexCoord Home;
        public Beast Beast;
        public int Size;
        public int Alive;
        public int NextBirthTick;

        /// <summary>
        /// Stays null until something assigns it, so readers must handle a herd without one.
        /// </summary>
        public BeastWild? Wild = null;
    }

    public readonly partial record struct Proposal;

    /// <summary>
    /// FNV-1a state for <see cref="StateHash"/>, a hash of the mechanical state used to
    /// check that two players' games agree. Values are mixed byte by byte in little-endian
    /// order, so the result is the same on every platform.
    /// </summary>
    private struct Fnv1a
    {
        /// <summary>
        /// The 64-bit FNV offset basis. It sits in an explicit constructor, so only `new Fnv1a()`
        /// seeds it and `default(Fnv1a)` starts from zero.
        /// </summary>
        public Fnv1a() => _hash = 14695981039346656037UL;
        private ulong _hash;
        public readonly ulong Value => _hash;

        /// <summary>Mixes the int as an unsigned value widened to eight bytes.</summary>
        public void Add(int value) => Add((uint)value);

        public void Add(ulong value)
        {
            // Bytes are taken lowest first whatever the host's endianness. An int widened through
            // uint hashes as four value bytes followed by four zero bytes, so -1 mixes as FF FF FF
            // FF 00 00 00 00.
            for (int i = 0; i < 8; i++)
            {
                // XOR the byte in first, then multiply by the 64-bit FNV prime. That order is what
                // makes this FNV-1a rather than FNV-1.
                _hash = (_hash ^ (byte)(value >> (i * 8))) * 1099511628211UL;
            }
        }
    }
}
