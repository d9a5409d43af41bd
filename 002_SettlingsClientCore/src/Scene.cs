using System.Collections.Immutable;

namespace Settlings.Client.Core;

// ─── Enums ────────────────────────────────────────────────────────────────────

public enum BlockPaint { Tire, Rim, Body, Accent }
/// <summary>
/// Box must stay first: it is value zero, so default(BlockShape) and Block's omitted Shape argument
/// both mean Box; reordering changes existing blocks.
/// </summary>
public enum BlockShape { Box, Wedge, Sphere }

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
