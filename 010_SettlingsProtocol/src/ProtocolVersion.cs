namespace Settlings.Protocol;

/// <summary>
/// The wire format version. The game refuses a connecting client whose Hello carries another
/// value.
/// </summary>
public static class ProtocolVersion {
    /// <summary>
    /// Bump this whenever any enum value or message layout changes, or mismatched peers misread
    /// each other.
    /// </summary>
    public const ushort Current = 43;
}
