using System.Collections.Immutable;

namespace Settlings.Client.Core;

// ─── Blocks ───────────────────────────────────────────────────────────────────

/// <summary>A single voxel block in a vehicle.</summary>
/// <param name="Base">Block's underside Y; top = Base + <paramref name="Height"/>.</param>
public readonly record struct Block(
    float X,
    float Z,
    float Base,
    float Width,
    float Height,
    float Depth,
    BlockPaint Paint,
    BlockShape Shape = BlockShape.Box);
