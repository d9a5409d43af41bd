using System.Numerics;

namespace Settlings.Sim;

/// <summary>
/// PCG32 random generator: a 64-bit state and a stream-selected odd increment, so the same
/// seed and stream always yield the same sequence.
/// </summary>
public struct Pcg32
{
    private const ulong Multiplier = 6364136223846793005UL;

    private ulong _state;
    private readonly ulong _increment;

    public Pcg32(ulong seed, ulong stream = 54UL)
    {
        _state = 0UL;
        // Shifting left and setting the low bit makes the increment odd for every stream.
        _increment = (stream << 1) | 1UL;
        // Stepping before and after adding the seed spreads it, so nearby seeds still start far
        // apart.
        NextUInt();
        _state += seed;
        NextUInt();
    }

    public readonly ulong State => _state;

    public uint NextUInt()
    {
        ulong old = _state;
        _state = old * Multiplier + _increment;
        // The output comes from the old state, so the update and the output permutation stay
        // independent.
        uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
        int rotation = (int)(old >> 59);
        return BitOperations.RotateRight(xorShifted, rotation);
    }

    // Uniform in [0, bound), rejecting the low values that would bias the modulo.
    public int Next(int bound)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bound);
        // Equals 2^32 mod bound; values below it are rejected so each remainder appears equally
        // often. For bound 3 the threshold is 1.
        uint threshold = (uint)(-bound) % (uint)bound;
        while (true)
        {
            uint value = NextUInt();
            if (value >= threshold) return (int)(value % (uint)bound);
        }
    }

    /// <summary>
    /// Requires maxExclusive greater than min, otherwise the inner bound check throws.
    /// </summary>
    public int Next(int min, int maxExclusive) => min + Next(maxExclusive - min);
}
