namespace Settlings.Hosting;

/// <summary>
/// The log bytes the host had in hand when the fetch arrived — which may be a
/// prefix of the requested range, since the log is still being written. An
/// empty answer (<see cref="Bytes"/>.Length == 0) is just as meaningful as a
/// full one: it says "you really are at my head", and the caller keeps waiting
/// or gives up as its own policy dictates.
/// </summary>
public sealed record MeshRecords(long Offset, int Tick, byte[] Bytes) : MeshMessage
{
    /// <summary>
    /// A byte array is compared by reference by default. Comparing the span checks the contents, so
    /// an empty answer equals another empty answer with the same Offset and Tick.
    /// </summary>
    public bool Equals(MeshRecords? other) =>
        other is not null
        && Offset == other.Offset
        && Tick == other.Tick
        && Bytes.AsSpan().SequenceEqual(other.Bytes);

    /// <summary>
    /// Hashes only the byte count, so the hash does not depend on the size of the payload.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Offset, Tick, Bytes.Length);
}
