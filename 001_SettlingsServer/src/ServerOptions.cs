/*
 * Holds server limits as init-only settings with defaults: name length, spectators, commands per
 * tick, backlog and terrain chunk size.
 */
namespace Settlings.Server;

public sealed record ServerOptions
{
    public int MaxNameLength { get; init; } = 24;

    public int MaxSpectators { get; init; } = 8;

    public int MaxCommandsPerTick { get; init; } = 32;

    public int MaxBacklog { get; init; } = 2000;

    public int TerrainTilesPerChunk { get; init; } = 16 * 1024;
}
